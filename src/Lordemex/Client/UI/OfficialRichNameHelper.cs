/*
 * Rewrites or strips the color markup in rich name and tooltip text, where '#' starts a code and
 * '##' stands for a literal '#'. NormalizeForRichText makes one pass that gives each recognized
 * code a single canonical spelling and turns bracketed color tags into codes, using a stack so a
 * closing tag restores the earlier color. WrapSafeRichSegment normalizes a segment and makes it
 * end in a chosen base color, using CountTrailingHashes to tell a real code from an escaped '#'.
 * StripColorCodes removes markup with its own pass.
 */
using System.Text;using System.Text.RegularExpressions;

namespace Lordemex.Client.UI;

/// <summary>富名/富提示文本的颜色码规整。
/// 规则摘要：<c>#c</c>+6 位十六进制与 <c>#</c>+6 位十六进制统一为大写 <c>#c</c> 形式，<c>#Colorful</c>、<c>#Rainbow</c> 原样保留；
/// <c>#K</c> 转为 <c>#H</c>，<c>#B</c> 转为 <c>#L</c>，<c>#n</c> 回到基色 <c>#D</c>；<c>[color=#RRGGBB]</c>/<c>[/color]</c> 转为对应颜色码；
/// 末尾未转义的 <c>#l</c> 会被去掉。</summary>
public static class OfficialRichNameHelper
{
    public static string NormalizeForRichText(string raw)
    {
        if (string.IsNullOrEmpty(raw))return string.Empty;var result=raw;
        // Repeats so stacked endings like "ab#l#l" both go; 'l' is a code only when the run of '#'
        // ending just before it is odd, so "ab#l" becomes "ab" while "ab##l" (escaped '#' then a
        // plain 'l') is kept.
        while(result.Length>=2&&result[^2]=='#'&&result[^1]=='l')
        {
            var slashCount=0;for(var i=result.Length-2;i>=0&&result[i]=='#';i--)slashCount++;
            if((slashCount&1)==0)break;
            result=result[..^2];
        }
        // With no '#' and no color tag nothing can change, so the input is returned as is.
        if(result.IndexOf('#')<0&&result.IndexOf("[color",StringComparison.OrdinalIgnoreCase)<0&&result.IndexOf("[/color]",StringComparison.OrdinalIgnoreCase)<0)return result;
        var sb=new StringBuilder(result.Length+8);
        // Holds the color in force before each open [color=...] tag; currentColor is tracked only
        // so it can be pushed here.
        var stack=new Stack<string>();
        var currentColor="#D";
        for(var i=0;i<result.Length;)
        {
            if(result[i]=='#'&&i+1<result.Length)
            {
                var next=result[i+1];
                // An escaped '##' is copied whole and both characters skipped, so the second '#'
                // can never start a code.
                if(next=='#'){sb.Append("##");i+=2;continue;}
                // The #c form is tried before the bare hex form because 'c' is itself a hex digit:
                // "#ca1b2c3d" becomes "#cA1B2C3" plus a plain "d", and only when six hex digits do
                // not follow the 'c' does "#cabcde" fall to the bare form and become "#cCABCDE".
                if(i+8<=result.Length&&(next=='c'||next=='C')&&IsHex6(result,i+2))
                {
                    currentColor="#c"+result.Substring(i+2,6).ToUpperInvariant();
                    sb.Append(currentColor);i+=8;continue;
                }
                if(i+7<=result.Length&&IsHex6(result,i+1))
                {
                    currentColor="#c"+result.Substring(i+1,6).ToUpperInvariant();
                    sb.Append(currentColor);i+=7;continue;
                }
                if(i+9<=result.Length&&result.AsSpan(i+1,8).Equals("Colorful",StringComparison.Ordinal))
                {
                    currentColor="#Colorful";sb.Append(currentColor);i+=9;continue;
                }
                if(i+8<=result.Length&&result.AsSpan(i+1,7).Equals("Rainbow",StringComparison.Ordinal))
                {
                    currentColor="#Rainbow";sb.Append(currentColor);i+=8;continue;
                }
                switch(next)
                {
                    case 'K':currentColor="#H";sb.Append(currentColor);i+=2;continue;
                    case 'B':currentColor="#L";sb.Append(currentColor);i+=2;continue;
                    case 'n':currentColor="#D";sb.Append(currentColor);i+=2;continue;
                    default:
                        if(IsSingleColorCode(next)){currentColor="#"+next;sb.Append(currentColor);i+=2;continue;}
                        // An unrecognized character after '#' leaves the '#' unconsumed, so it
                        // falls through the tag checks and is copied as plain text.
                        break;
                }
            }
            // A tag is exactly 15 characters, "[color=#", six hex digits and ']', matched
            // case-insensitively; the current color is saved before the tag's color is emitted as
            // a #c code.
            if(i+15<=result.Length&&result.AsSpan(i,8).Equals("[color=#",StringComparison.OrdinalIgnoreCase)
                &&result[i+14]==']'&&IsHex6(result,i+8))
            {
                stack.Push(currentColor);currentColor="#c"+result.Substring(i+8,6).ToUpperInvariant();sb.Append(currentColor);i+=15;continue;
            }
            // A closing tag re-emits the color saved by its open tag; an unmatched one falls back
            // to #D, and open tags never closed just leave entries on the stack.
            if(i+8<=result.Length&&result.AsSpan(i,8).Equals("[/color]",StringComparison.OrdinalIgnoreCase))
            {currentColor=stack.Count>0?stack.Pop():"#D";sb.Append(currentColor);i+=8;continue;}
            sb.Append(result[i]);i++;
        }
        return sb.ToString();
    }

    /// <summary>组合富文本中的一个名字片段时使用：任一颜色码后都补回目标基色；已经以目标基色结束且最后不是转义字符 <c>#</c> 的原生片段保持不变。
    /// 传 <c>-1</c> 时基色为 <c>#D</c>；否则基色为 <c>#c</c>+RGB24。</summary>
    public static string WrapSafeRichSegment(string raw,int resetColorRgb=-1)
    {
        var normalized=NormalizeForRichText(raw);if(normalized.Length==0)return string.Empty;
        if(!HasRichColorToken(normalized))return normalized;
        // Only the low 24 bits are used, so 0x1FF8800 gives "#cFF8800"; any negative value, not
        // just -1, selects #D.
        var reset=resetColorRgb>=0?$"#c{(resetColorRgb&0xffffff):X6}":"#D";
        // A trailing reset counts only if the run of '#' before it is even: in "x##D" that run is
        // one, so the ending is an escaped '#' and a plain "D", and a reset is still appended.
        var endsWithReset=normalized.EndsWith(reset,StringComparison.Ordinal)
            &&(CountTrailingHashes(normalized,normalized.Length-reset.Length)&1)==0;
        if(endsWithReset)return normalized;
        // An odd trailing '#' would pair with the reset's '#' and escape it, so one more '#' is
        // added first: "ab#" becomes "ab###D".
        if((CountTrailingHashes(normalized,normalized.Length)&1)==1)normalized+="#";
        return normalized+reset;
    }

    /// <summary>
    /// Counts the consecutive '#' characters that end just before endExclusive; zero when
    /// endExclusive is 0 or the character before it is not '#'.
    /// </summary>
    private static int CountTrailingHashes(string text,int endExclusive)
    {
        var count=0;
        while(endExclusive>0&&text[endExclusive-1]=='#'){count++;endExclusive--;}
        return count;
    }

    /// <summary>剥离全部富文本颜色码，<c>##</c> 还原为 <c>#</c>。</summary>
    public static string StripColorCodes(string raw)
    {
        if(string.IsNullOrEmpty(raw))return string.Empty;
        var sb=new StringBuilder(raw.Length);
        for(var i=0;i<raw.Length;)
        {
            if(raw[i]=='#'&&i+1<raw.Length)
            {
                var c=raw[i+1];
                if(c=='#'){sb.Append('#');i+=2;continue;}
                if(i+8<=raw.Length&&(c=='c'||c=='C')&&IsHex6(raw,i+2)){i+=8;continue;}
                if(i+7<=raw.Length&&IsHex6(raw,i+1)){i+=7;continue;}
                if(i+9<=raw.Length&&raw.AsSpan(i+1,8).Equals("Colorful",StringComparison.Ordinal)){i+=9;continue;}
                if(i+8<=raw.Length&&raw.AsSpan(i+1,7).Equals("Rainbow",StringComparison.Ordinal)){i+=8;continue;}
                // Unlike normalization, any ASCII letter after '#' is dropped as a two-character
                // code, so "#abc" loses "#a" and keeps "bc".
                if(c is>='A'and<='Z' or>='a'and<='z'){i+=2;continue;}
            }
            if(i+15<=raw.Length&&raw.AsSpan(i,8).Equals("[color=#",StringComparison.OrdinalIgnoreCase)
                &&raw[i+14]==']'&&IsHex6(raw,i+8)){i+=15;continue;}
            if(i+8<=raw.Length&&raw.AsSpan(i,8).Equals("[/color]",StringComparison.OrdinalIgnoreCase)){i+=8;continue;}
            sb.Append(raw[i]);i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Expects normalized text, where #K and #B have already become #H and #L; escaped '##' pairs
    /// are skipped, and any #c or #C counts even without hex digits after it.
    /// </summary>
    private static bool HasRichColorToken(string normalized)
    {
        for(var i=0;i<normalized.Length-1;i++)
        {
            if(normalized[i]!='#')continue;var next=normalized[i+1];
            if(next=='#'){i++;continue;}
            if(next is'c'or'C'||IsSingleColorCode(next)
                ||(i+9<=normalized.Length&&normalized.AsSpan(i+1,8).Equals("Colorful",StringComparison.Ordinal))
                ||(i+8<=normalized.Length&&normalized.AsSpan(i+1,7).Equals("Rainbow",StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// K, B and n are absent because NormalizeForRichText rewrites them to H, L and D before this
    /// test is reached.
    /// </summary>
    private static bool IsSingleColorCode(char c)=>c is'C'or'D'or'F'or'G'or'H'or'I'or'L'or'N'or'O'or'P'
        or'R'or'S'or'T'or'U'or'W'or'X'or'Y'or'Z';

    /// <summary>
    /// A range running past the end of s returns false instead of throwing; only ASCII hex digits
    /// of either case pass.
    /// </summary>
    private static bool IsHex6(string s,int start)
    {
        if(start+6>s.Length)return false;
        for(var j=0;j<6;j++)
        {var c=s[start+j];if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F')))return false;}
        return true;
    }
}
