// Stand-in for the Exchange organisation behind MAPI, shared by the ProfMan and Redemption
// stand-ins: its mailboxes are the lines of organisation.txt beside the program. Not Exchange;
// see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MapiStandIn
{
  /// <summary>
  /// Base of the stand-in classes that ProfGen releases with Marshal.ReleaseComObject: under Mono
  /// only an object of a ComImport class passes that call. Each derived class registers
  /// Com.Create in its own static constructor.
  /// </summary>
  [ComImport, Guid("6b2f7c1e-4d3a-4e8b-9f05-2a7c9d1e3b48")]
  public class ComObject
  {
  }

  internal static class Com
  {
    internal const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);
    internal const int MAPI_E_LOGON_FAILED = unchecked((int)0x80040111);
    internal const int MAPI_E_NETWORK_ERROR = unchecked((int)0x80040115);
    internal const int MAPI_E_UNCONFIGURED = unchecked((int)0x8004011C);

    internal static IntPtr Create(IntPtr aggregator)
    {
      return Marshal.GetIUnknownForObject(new object());
    }

    internal static bool Same(string a, object b)
    {
      return string.Equals(a, Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
    }
  }

  internal class Mailbox
  {
    internal string Address, Alias, MailboxDN, Server, ServerDN, Version, ProxyHost, Password;

    /// <summary>
    /// The major version in bits 4-9 of the hex server version: 738180DA is 14.
    /// </summary>
    internal int MajorVersion
    {
      get { return (int)(Convert.ToUInt32(Version, 16) >> 22) & 0x3F; }
    }
  }

  internal static class Organisation
  {
    internal static List<Mailbox> Mailboxes()
    {
      List<Mailbox> mailboxes = new List<Mailbox>();
      string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organisation.txt");
      foreach (string line in File.ReadAllLines(file))
      {
        string[] f = line.Split('|');
        // Comments and the two-field lines of moved addresses name no mailbox.
        if (line.StartsWith("#") || f.Length < 8) continue;
        mailboxes.Add(new Mailbox { Address = f[0], Alias = f[1], MailboxDN = f[2], Server = f[3], ServerDN = f[4],
                                    Version = f[5], ProxyHost = f[6], Password = f[7] });
      }
      return mailboxes;
    }

    /// <summary>
    /// The mailbox whose SMTP address or alias is name, reached through a server of the
    /// organisation, which hands the client on to the mailbox's home server as Exchange does.
    /// </summary>
    internal static Mailbox Resolve(string name, string server)
    {
      List<Mailbox> mailboxes = Mailboxes();
      if (!mailboxes.Exists(m => Com.Same(m.Server, server)))
        throw new COMException(string.Format("The Exchange server '{0}' is not in the organisation", server), Com.MAPI_E_NETWORK_ERROR);

      Mailbox mailbox = mailboxes.Find(m => Com.Same(m.Address, name) || Com.Same(m.Alias, name));
      if (mailbox == null)
        throw new COMException(string.Format("The name '{0}' could not be resolved to a mailbox", name), Com.MAPI_E_NOT_FOUND);
      return mailbox;
    }
  }
}
