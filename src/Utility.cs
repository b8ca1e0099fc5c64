using System;
using System.Runtime.InteropServices;
using System.Text;

public static class Utility
{
    [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Ansi)]
    public static extern uint GetPrivateProfileStringSB(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpBuffer, uint nSize, string lpFileName);
    [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Ansi)]
    public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

    public static string GetIniString(string cIniName, string cSection, string cKey, string cDefault)
    {
        string cRetVal;
        uint nBufferLen = 8192u;
        StringBuilder cReturnBuffer;
        cReturnBuffer = new StringBuilder((int)nBufferLen);
        // Values longer than the buffer are truncated by GetPrivateProfileString, and the returned
        // length is not checked.
        GetPrivateProfileStringSB(cSection, cKey, cDefault, cReturnBuffer, nBufferLen, cIniName);

        cRetVal = cReturnBuffer.ToString();
        // Surrounding whitespace is removed, so a value made only of spaces reads as empty.
        cRetVal = cRetVal.Trim();

        return cRetVal;
    }


    public static string GetIniStringCheck(string cIniName, string cSection, string cKey, string cDefault)
    {
        string cRetVal;
        string cMagicDefault = "$$$$$$$$"; //// we search for this magic string to detect if no value has been found in the ini file

        // The marker lets an entry explicitly set to an empty value be told apart from a missing
        // one, which the Win32 call otherwise cannot report.
        cRetVal = GetIniString(cIniName, cSection, cKey, cMagicDefault);
        if (string.Equals(cRetVal, cMagicDefault, StringComparison.Ordinal))
        {
            // A missing key is written back with the default, so later runs read the default from
            // the file itself.
            cRetVal = cDefault;
            //// if we didn't find the value, we write the default string to the INI file for future reference
            WriteIniString(cIniName, cSection, cKey, cDefault);
        }
        return cRetVal;
    }
    public static void WriteIniString(string cIniName, string cSection, string cKey, string cValue)
    {
        WritePrivateProfileString(cSection, cKey, cValue, cIniName);
    }
}
