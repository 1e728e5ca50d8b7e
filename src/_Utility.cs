/*
 * Static helpers: an Int32 parse test, an uppercase hex SHA-256 digest of UTF-8 text, removal of
 * every character outside ASCII letters and digits, and an invariant-culture date string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public class _Utility
{
    public static bool Int(string value)
    {
        int n;
        return int.TryParse(value, out n);
    }

    public static string ComputeHash(string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives pairs such as "3A-F0-…"; dropping the dashes leaves 64 uppercase
            // hex digits.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }

    public static string RemoveSpecialCharacters(string text)
    {
        return Regex.Replace(text, "[^a-zA-Z0-9]", "");
    }

    public static string GetDateFormat(DateTime date)
    {
        return date.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
