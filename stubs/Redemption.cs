// Stand-in for the Redemption library (MAPI sessions), for machines without Outlook's MAPI: a
// session logs on to a mailbox of the organisation of organisation.txt, through a profile that
// the ProfMan stand-in configured or through a mailbox and server. Not the real library; see
// README.md.
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using MapiStandIn;
using ProfMan;

namespace Redemption
{
  public static class RedemptionLoader
  {
    public static RDOSession new_RDOSession()
    {
      return new RDOSession();
    }
  }

  public class RDOSession : ComObject
  {
    private Mailbox _mailbox;
    private readonly RDOExchangeConnectionProperties _connection = new RDOExchangeConnectionProperties();

    static RDOSession()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    public RDOExchangeConnectionProperties ExchangeConnectionProperties
    {
      get { return _connection; }
    }

    public object ParentWindow { get; set; }

    /// <summary>
    /// Logs on through a profile whose MSEMS section names a mailbox DN and server DN of the
    /// organisation; throws otherwise.
    /// </summary>
    public void Logon(object profileName, object password, object showDialog, object newSession, object parentWindowHandle, object noMailbox)
    {
      string profile = Profiles.KEY + @"\" + profileName;
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(profile))
      {
        if (key == null) throw new COMException(string.Format("The profile '{0}' does not exist", profileName), Com.MAPI_E_NOT_FOUND);
      }

      ProfSect section = new ProfSect(profile + @"\" + ProfSect.EMS_UID);
      object mailboxDN = section[ProfSect.PR_PROFILE_MAILBOX];
      object serverDN = section[ProfSect.PR_PROFILE_SERVER_DN];
      if (mailboxDN == null || serverDN == null)
        throw new COMException(string.Format("The profile '{0}' has no configured Exchange mailbox", profileName), Com.MAPI_E_UNCONFIGURED);

      Mailbox mailbox = Organisation.Mailboxes().Find(m => Com.Same(m.MailboxDN, mailboxDN) && Com.Same(m.ServerDN, serverDN));
      if (mailbox == null)
        throw new COMException(string.Format("The mailbox '{0}' on '{1}' is not in the organisation", mailboxDN, serverDN), Com.MAPI_E_LOGON_FAILED);
      _mailbox = mailbox;
    }

    /// <summary>
    /// Resolves user and server as the MSEMS service does. A mailbox with a password opens only
    /// over RPC over HTTP with credentials that match its address and password.
    /// </summary>
    public void LogonExchangeMailbox(string user, string server)
    {
      Mailbox mailbox = Organisation.Resolve(user, server);
      if (!string.IsNullOrEmpty(mailbox.Password) &&
          !(_connection.UseROH && Com.Same(mailbox.Address, _connection.Credentials_UserName) && mailbox.Password.Equals(_connection.Credentials_Password)))
      {
        throw new COMException(string.Format("The server refused the credentials for '{0}'", mailbox.Address), Com.MAPI_E_LOGON_FAILED);
      }
      _mailbox = mailbox;
    }

    public bool LoggedOn
    {
      get { return _mailbox != null; }
    }

    public void Logoff()
    {
      _mailbox = null;
    }

    public RDOStores Stores
    {
      get
      {
        if (_mailbox == null) throw new COMException("The session is not logged on", Com.MAPI_E_LOGON_FAILED);
        return new RDOStores();
      }
    }
  }

  public class RDOExchangeConnectionProperties
  {
    public string Credentials_UserName { get; set; }
    public string Credentials_Password { get; set; }
    public bool UseROH { get; set; }
  }

  public class RDOStores
  {
    public RDOStore DefaultStore
    {
      get { return new RDOStore(); }
    }
  }

  public class RDOStore
  {
    public RDOFolder RootFolder
    {
      get { return new RDOFolder(); }
    }
  }

  public class RDOFolder
  {
  }
}
