namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>框内图文对齐（数值即富文本 AlignMode：0 左/上，1 居中，2 右/下）。</summary>
public static class BoxImageLayoutRules
{
    public enum HAlign { Left = 0, Center = 1, Right = 2 }

    public enum VAlign { Top = 0, Center = 1, Bottom = 2 }
}
