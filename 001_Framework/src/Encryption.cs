/*
 * Rewrites config text by characters and substrings, using tables supplied through Init.
 * EncrypConfig swaps each mapped character for a randomly chosen alternative, DeEncrypConfig maps
 * characters back one to one, and ReplaceValue applies substring pairs in list order. With the
 * initial empty tables, every method returns its input unchanged.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Substituicao lexica sem regex para config.
/// </summary>
public static class Encryption
{
    private static Dictionary<char, string[]> s_Encrypt = new Dictionary<char, string[]>();
    private static Dictionary<char, char> s_Decrypt = new Dictionary<char, char>();
    private static List<KeyValuePair<string, string>> s_Replace = new List<KeyValuePair<string, string>>();

    private static readonly System.Random s_Random = new System.Random();

    public static void Init(Dictionary<char, string[]> encrypt, Dictionary<char, char> decrypt,
        List<KeyValuePair<string, string>> replacePairsInOrder)
    {
        // Stores the caller's collections by reference, so later edits to them change the mapping.
        s_Encrypt = encrypt;
        s_Decrypt = decrypt;
        s_Replace = replacePairsInOrder;
    }

    public static string EncrypConfig(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Characters with no entry, or with an empty alternatives array, pass through as they
            // are. The random pick means one input can give different outputs on different calls.
            if (s_Encrypt.TryGetValue(c, out var alternatives) && alternatives.Length > 0)
                sb.Append(alternatives[s_Random.Next(alternatives.Length)]);
            else
                sb.Append(c);
        }

        return sb.ToString();
    }

    public static string DeEncrypConfig(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(s_Decrypt.TryGetValue(c, out var o) ? o : c);

        return sb.ToString();
    }

    public static string ReplaceValue(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Pairs run in order, so earlier output can be rewritten: pairs (a,b) then (b,c) turn "a"
        // into "c".
        foreach (var kv in s_Replace)
            text = text.Replace(kv.Key, kv.Value);

        return text;
    }
}
