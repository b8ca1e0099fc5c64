/*
 * Sends one plain-text email whose body is read from a file, using SMTP settings from sendmail.ini
 * beside the executable and a mail file and recipient list from the command line. Launcher calls
 * Initialize first, which fills the protected fields, and Process runs only if it succeeds, since
 * it reads those fields. CleanUp runs in either case and restores the console colour that
 * OutputUsage leaves red. Errors during sending are printed and appended to sendmail_error.log.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Net.Mail;

public static class Launcher
{
    public const int SuccessCode = 0;
    public static int Main()
    {
        Start();
        return SuccessCode;
    }
    /// <summary>
    /// The exit code from Main is SuccessCode whether or not Initialize or Process succeed.
    /// </summary>
    public static void Start()
    {
        SendMail oSendMail = new SendMail();
        if (oSendMail.Initialize())
        {
            oSendMail.Process();
        }
        oSendMail.CleanUp();
    }
}
public class SendMail
{
    protected string _cServer;
    protected string _lAuth;
    protected string _cUserName;
    protected string _cPassword;
    protected string _cSender;
    protected string _cRecipient;
    protected string _cFileName;
    protected string _cSubject;
    protected int _nPortNumber;
    protected bool _lUseSSL;

    public SendMail()
    {
    }
    public void CleanUp()
    {
        Console.ForegroundColor = ConsoleColor.Gray;
    }

    /// <summary>
    /// The seconds part keeps its fraction, so one hour and half a second past midnight gives the
    /// date digits, then "3600.5", then "@" and the sender.
    /// </summary>
    public string GetTimeStamp()
    {
        DateTime cDateTime = DateTime.Now;
        double nSecondsFromMidnight = cDateTime.TimeOfDay.TotalSeconds;

        string cRetVal = cDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + nSecondsFromMidnight.ToString(CultureInfo.InvariantCulture).Trim() + "@" + _cSender;

        return cRetVal;
    }

    /// <summary>
    /// Keys missing from the INI are filled with the defaults given here, and GetIniStringCheck
    /// also writes those defaults into the file. Returns false when no server is configured or the
    /// arguments do not fit.
    /// </summary>
    public bool Initialize()
    {
        string cBaseDir = AppDomain.CurrentDomain.BaseDirectory;
        string cIniFile = Path.Combine(cBaseDir, "sendmail.ini");

        _cServer = Utility.GetIniStringCheck(cIniFile, "Settings", "ServerName", "??");
        _cUserName = Utility.GetIniStringCheck(cIniFile, "Settings", "UserName", "??");
        _cPassword = Utility.GetIniStringCheck(cIniFile, "Settings", "Password", "??");
        _cSender = Utility.GetIniStringCheck(cIniFile, "Settings", "Sender", "mailer@localhost.local");
        // A non-numeric PortNumber falls back to 25.
        if (!Int32.TryParse(Utility.GetIniStringCheck(cIniFile, "Settings", "PortNumber", "25"), out _nPortNumber))
        {
            _nPortNumber = 25;
        }
        // Boolean.TryParse accepts only "true" or "false", so the default is written in that form.
        if (!Boolean.TryParse(Utility.GetIniStringCheck(cIniFile, "Settings", "UseSSL", "false"), out _lUseSSL))
        {
            _lUseSSL = false;
        }
        // "??" is the default for ServerName, so it marks a missing server entry.
        if (_cServer == "??")
        {
            this.WriteError("no server given - quit");
            return false;
        }

        string[] parameters = Environment.GetCommandLineArgs();
        // At least two user arguments are required, the mail file and the recipient.
        if (parameters.Length < 3)
        {
            OutputUsage();
            Console.WriteLine("(1) Call was:" + Environment.CommandLine);
            return false;
        }

        // Index 0 of GetCommandLineArgs is the program itself, so scanning starts at 1. param_ptr
        // is advanced before use, so parameters[param_ptr - 1] is the current argument. For
        // example, "-s Hi mail.txt a@x" sets the subject to "Hi", the file to mail.txt and the
        // recipient to a@x.
        int param_count = parameters.Length, param_ptr = 1, param_pos = 0;
        while (param_ptr < param_count)
        {
            param_ptr += 1;
            if (parameters[param_ptr - 1].ToLower() == "-s")
            {
                if (param_ptr < param_count)
                {
                    _cSubject = parameters[param_ptr];
                    param_ptr += 1;
                    continue;
                }
            }
            // Blank arguments are skipped without using up a positional slot.
            if (string.IsNullOrWhiteSpace(parameters[param_ptr - 1]))
            {
                continue;
            }
            if (param_pos == 0)
            {
                _cFileName = parameters[param_ptr - 1];
            }
            else if (param_pos == 1)
            {
                _cRecipient = parameters[param_ptr - 1];
            }
            else
            {
                // A third positional argument is rejected.
                OutputUsage();
                Console.WriteLine("(2) Call was:" + Environment.CommandLine);
                return false;
            }
            param_pos += 1;
        }


        Console.WriteLine("will send " + _cFileName + " to " + _cRecipient);
        return true;
    }

    /// <summary>
    /// The colour stays red here; CleanUp resets it. The five-second pause keeps the message
    /// visible.
    /// </summary>
    public void OutputUsage()
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("Usage: sendmail [-s subject] mailfilename recipient[,recipient2]");
        Thread.Sleep(5000);
    }

    /// <summary>
    /// Any exception, such as a bad address, an unreadable file or an SMTP failure, is caught
    /// below, and the method then returns false.
    /// </summary>
    public bool Process()
    {
        bool result = true;
        try
        {
            using MailMessage oMessage = new MailMessage();
            oMessage.From = new MailAddress(_cSender);
            oMessage.Subject = _cSubject;
            string[] cRecp = _cRecipient.Split(new char[] { ',', '\u0001' });
            int nRecipMax = cRecp.Length;
            for (int nRecip = 1; nRecip <= nRecipMax; nRecip++) // recipients
            {
                oMessage.To.Add(new MailAddress(cRecp[nRecip - 1]));
            }
            oMessage.Headers.Add("X-Mailer", "X# sendmail by www.mailtool.example");

            // StreamReader picks the text encoding from a byte order mark and otherwise uses
            // UTF-8.
            byte[] baDocumentContent = File.ReadAllBytes(_cFileName);

            MemoryStream oMemStream = new MemoryStream(baDocumentContent);
            StreamReader oStreamReader = new StreamReader(oMemStream);
            oMessage.Body = oStreamReader.ReadToEnd();
            oStreamReader.Close();
            oMemStream.Close();

            using SmtpClient smtp = new SmtpClient();
            smtp.Host = _cServer;
            // A port of 0 leaves SmtpClient's default port in place.
            if (_nPortNumber != 0)
            {
                smtp.Port = _nPortNumber;
            }
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            // Credentials are set only for a real user name, not the "??" default. Otherwise the
            // mail is sent without authentication.
            if (_cUserName.Length > 1)
            {
                if (_cUserName != "??")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(_cUserName, _cPassword);
                }
            }
            if (_lUseSSL)
            {
                smtp.EnableSsl = true;
            }

            smtp.Send(oMessage);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
            string cErrorLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sendmail_error.log");
            File.AppendAllText(cErrorLogFile, string.Format("Error occurred at {0}\r\n{1}\r\n{2}", DateTime.Now, ex.Message, ex.StackTrace));
            result = false;
        }

        return result;
    }

    /// <summary>
    /// Unlike OutputUsage, this method resets the colour to gray itself.
    /// </summary>
    public void WriteError(string cErrorText)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine(cErrorText);
        Console.ForegroundColor = ConsoleColor.Gray;
        Thread.Sleep(5000);
    }
}
