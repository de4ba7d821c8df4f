/*
 * Fills {name} placeholders in status text templates from ordered context dictionaries and a
 * string field table. Render resolves each placeholder by its first match in the layers, then by
 * evaluating it as a single-operator or floor(...) expression through TryComputeSimpleExpr and
 * TrySimpleArithmetic, then through fields, whose value may itself be such an expression. Anything
 * left unresolved becomes "?". Float and double results print truncated to integers by
 * FormatValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lordemex.Client.Battle.Data;

/// <summary>
/// 模版插值工具 · 替换「{字段名}」占位符
/// </summary>
public static class TemplateInterpolator
{
    /// <summary>
    /// 模版填充 · 先查 ctxLayers，再按简单表达式（x*y / x+y / x-y / floor(x)）计算，再查 fields，均未命中则显示 "?"
    /// </summary>
    /// <param name="template">status_templates 某条 tooltip / effect_text 模版</param>
    /// <param name="fields">运行时字段表</param>
    /// <param name="ctxLayers">按顺序查找的变量层</param>
    public static string Render(string? template, Dictionary<string, string>? fields, params Dictionary<string, object?>?[]? ctxLayers)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        // The pattern captures text between braces that holds no brace itself, so in "{a{b}}" only
        // "{b}" is replaced.
        return Regex.Replace(template, @"\{([^{}]+)\}", m =>
        {
            string key = m.Groups[1].Value.Trim();

            // 1. 先查 ctxLayers
            foreach (var layer in ctxLayers)
            {
                // The first layer holding the key wins, and a null value there renders as empty
                // text rather than "?".
                if (layer != null && layer.TryGetValue(key, out var v)) return FormatValue(v);
            }

            // 2. 简单表达式（x*y / x+y / x-y / floor(x)）
            if (key.Contains('*') || key.Contains('+') || key.Contains('-') || key.StartsWith("floor("))
            {
                // Example: with atk=12.5 in a layer, "atk*2" becomes "12.5*2" = 25 and prints
                // "25"; if evaluation fails, the lookup falls through to fields.
                if (TryComputeSimpleExpr(key, ctxLayers, out var sum))
                    return FormatValue(sum);
            }

            // 3. fields 字段表
            if (fields != null && fields.TryGetValue(key, out var plain))
            {
                // A numeric field value is reformatted, so "30.9" prints "30"; a value that does
                // not evaluate is returned verbatim.
                if (TryComputeSimpleExpr(plain, ctxLayers, out var resolved))
                    return FormatValue(resolved);
                return plain;
            }
            return "?";
        });
    }

    /// <summary>
    /// 数值按整数截断输出。
    /// </summary>
    private static string FormatValue(object? v)
    {
        if (v == null) return string.Empty;
        // The cast truncates toward zero, so -2.7 prints "-2".
        if (v is float f) return ((int)f).ToString();
        if (v is double d) return ((int)d).ToString();
        if (v is bool b) return b ? "true" : "false";
        return v.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Replaces names found in ctxLayers with invariant-culture numbers and passes the text to
    /// TrySimpleArithmetic; a name found in no layer stays as text, so the parse fails and false is
    /// returned.
    /// </summary>
    private static bool TryComputeSimpleExpr(string expr, Dictionary<string, object?>[]? ctxLayers, out double result)
    {
        result = 0;
        if (string.IsNullOrEmpty(expr)) return false;
        expr = expr.Trim();

        // 剥 floor(...) 包层
        bool isFloor = false;
        if (expr.StartsWith("floor(") && expr.EndsWith(")"))
        {
            isFloor = true;
            // Drops "floor(" (6 chars) and the final ")", so "floor(x*1.5)" leaves "x*1.5".
            expr = expr.Substring(6, expr.Length - 7).Trim();
        }

        // 变量名替换为 ctxLayers 中的数值
        string substituted = Regex.Replace(expr, @"[一-龥a-zA-Z_][一-龥a-zA-Z0-9_]*", varM =>
        {
            // A name starts with a CJK-range character, an ASCII letter or an underscore, and
            // digits may follow only after that, so in "2x" only "x" is replaced.
            var varKey = varM.Value;
            if (ctxLayers != null)
            {
                foreach (var layer in ctxLayers)
                {
                    // Invariant formatting keeps "." as the decimal point that the parser below
                    // expects.
                    if (layer != null && layer.TryGetValue(varKey, out var v)) return ToDouble(v).ToString(CultureInfo.InvariantCulture);
                }
            }
            return varKey;
        });

        if (TrySimpleArithmetic(substituted, out result))
        {
            // Floor applies only after the arithmetic succeeds, so floor(-1.5) gives -2.
            if (isFloor) result = Math.Floor(result);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 纯数字算术 · 支持单个乘/加/减。
    /// </summary>
    private static bool TrySimpleArithmetic(string expr, out double result)
    {
        result = 0;
        // Removing spaces lets "3 * 4" parse, and AllowThousands makes "1,000" read as 1000.
        expr = expr.Replace(" ", "");

        // 纯数字
        if (double.TryParse(expr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)) return true;

        // 乘法
        if (expr.Contains('*'))
        {
            // Exactly one operator is accepted, tried as *, then +, then -; "2*3*4" splits into
            // three parts, and "2*3+1" fails at every step.
            var parts = expr.Split('*');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double a) && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double b))
            {
                result = a * b;
                return true;
            }
        }

        // 加法
        if (expr.Contains('+'))
        {
            var parts = expr.Split('+');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double a) && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double b))
            {
                result = a + b;
                return true;
            }
        }

        // 减法
        if (expr.Contains('-') && !expr.StartsWith("-"))
        {
            // The guard rejects a leading minus such as "-3-1", and "4--1" splits into three parts
            // and fails.
            var parts = expr.Split('-');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double a) && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double b))
            {
                result = a - b;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Numeric types convert directly; anything else goes through its invariant string form, and
    /// null or unparseable values become 0.
    /// </summary>
    private static double ToDouble(object? v)
    {
        if (v == null) return 0;
        if (v is double d) return d;
        if (v is float f) return f;
        if (v is int i) return i;
        if (v is long l) return l;
        return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }
}
