/*
 * A Windows form that works out a user's mailbox address and Exchange server, writes them into a
 * MAPI profile's Exchange (MSEMS) service, and then tests and selects that profile for the agent.
 * The address and server come from a global catalog search (LookupUser, FindUserEmail) or from
 * Autodiscover (DoAutoDiscover). An underlined font on the two text boxes marks them as resolved,
 * and the TextChanged handlers drop that mark unless _ignoreChange is set while code fills the
 * boxes. Configure creates or rewrites the profile through ProfMan and then patches extra flags in
 * the profile's registry key; Test logs on through Redemption, and only a successful test enables
 * Use, which stores the profile name under HKLM. Selecting a profile reads its stored mailbox and
 * server back into the form, and every step is traced to a log file beside the assembly and to the
 * result box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;
using Redemption;

using ProfMan;

using zalnoLin.Properties;

namespace zalnoLin
{
  /// <summary>
  /// All state lives in this form's fields and controls, and the handlers call the helpers directly
  /// on the UI thread. Directory searches and logons therefore block the window while they run,
  /// which is why EnableInput and the wait cursor bracket them.
  /// </summary>
  public class ProfGen : Form
  {
    /// <summary>
    /// This profile name is always listed and is preselected at start-up. It is the only name that
    /// Configure and Use accept without a confirmation prompt.
    /// </summary>
    private const string IA_PROFILE = "welvitecAgent";

    // MAPI profile property tags
    private const int PR_PROFILE_CONFIG_FLAGS                  = 0x66010003;
    private const int PR_PROFILE_CONNECT_FLAGS                 = 0x66040003;
    private const int PR_PROFILE_UNRESOLVED_NAME               = 0x6607001E;
    private const int PR_PROFILE_UNRESOLVED_SERVER             = 0x6608001E;
    private const int PR_PROFILE_MAILBOX                       = 0x660B001F;
    private const int PR_PROFILE_SERVER_DN                     = 0x6614001F;
    private const int PR_PROFILE_AUTH_PACKAGE                  = 0x66190003;
    private const int PR_PROFILE_RPC_PROXY_SERVER              = 0x6622001E;
    private const int PR_PROFILE_RPC_PROXY_SERVER_FLAGS        = 0x66230003;
    private const int PR_PROFILE_RPC_PROXY_SERVER_AUTH_PACKAGE = 0x66270003;

    /// <summary>
    /// The ResourceType value checked against each MSEMS provider, to pick the store provider whose
    /// profile section holds the mailbox and server DNs.
    /// </summary>
    private const int MAPI_STORE_PROVIDER = 33;

    /// <summary>
    /// Set while code writes txtAlias or txtExServer, so the TextChanged handlers do not clear the
    /// resolved (underlined) state or _serverName.
    /// </summary>
    private bool _ignoreChange = false;
    /// <summary>
    /// An Autodiscover client built with a reference to this form; DoAutoDiscover calls its
    /// Discover method.
    /// </summary>
    private readonly Autodiscover _autoDiscover;

    public TextBox txtAlias;
    public TextBox txtExServer;
    public Label LblEmail;
    public Label LblExServer;
    private TextBox txtResult;
    private Button btnConfigure;
    public Label label1;
    private Button btnTest;
    private CheckBox chkEncrypt;
    private CheckBox chkNoPF;
    private Label label2;
    private TextBox txtUser;
    private ComboBox cboProfile;
    private Button btnAutoDiscover;
    private Button btnUse;
    private Button btnLogonEx;
    public TextBox txtPwd;
    private CheckBox chkPwd;
    public Label label3;
    private RadioButton radioExchange2010;
    private RadioButton radioExchange2013;
    private RadioButton radioOffice365;
    private Label lblCAS;
    private TextBox txtCAS;
    private CheckBox chkAllowUI;

    /// <summary>
    /// The last resolved server name and mailbox address. btnConfigure_Click refreshes both from
    /// the text boxes before passing them to ConfigureProfile.
    /// </summary>
    private string _serverName = string.Empty;
    private string _email = string.Empty;

    private IContainer components = null;

    /// <summary>
    /// Order matters here: the controls must exist before the handlers are attached. LoadProfiles
    /// selects the agent profile, which raises SelectedIndexChanged and loads that profile's
    /// mailbox and server into the boxes. The signed-in user is looked up in the directory only if
    /// that leaves either box empty.
    /// </summary>
    public ProfGen()
    {
      InitializeComponent();

      this.txtAlias.Leave += new EventHandler(txtAlias_Leave);
      this.txtAlias.TextChanged += new EventHandler(txtAlias_TextChanged);
      this.txtExServer.Leave += new EventHandler(txtExServer_Leave);
      this.txtExServer.TextChanged += new EventHandler(txtExServer_TextChanged);
      _autoDiscover = new Autodiscover(this);

      // The separator and timestamp go only to the log file (init is true), not to the result box.
      WriteTrace(new string('-', 40) + Environment.NewLine + DateTime.Now, true);

      txtUser.Text = string.Format(@"{0}\{1}", Environment.UserDomainName, Environment.UserName);
      LoadProfiles();

      if (string.IsNullOrEmpty(txtAlias.Text) || string.IsNullOrEmpty(txtExServer.Text))
        LookupUser(Environment.UserName);

      EnableInput(true);
    }

    #region UI Events
    //----- EVENTS
    private void txtExServer_TextChanged(object sender, EventArgs e)
    {
      // A user edit voids the resolved server, so _serverName is cleared and both boxes lose the
      // underline.
      if (!_ignoreChange)
      {
        _serverName = "";
        SetResolved(false);
      }
    }

    private void txtExServer_Leave(object sender, EventArgs e)
    {
      // Leaving an unresolved server box accepts the typed text as the server name; an underlined
      // (resolved) value is left as it is.
      if (!txtExServer.Font.Underline)
      {
        _serverName = txtExServer.Text;
        EnableInput(true);
      }
    }

    private void txtAlias_TextChanged(object sender, EventArgs e)
    {
      // Editing the address by hand removes the underline, which lets txtAlias_Leave run a new
      // lookup.
      if (!_ignoreChange) SetResolved(false);
    }

    private void txtAlias_Leave(object sender, EventArgs e)
    {
      // Only an unresolved address triggers a directory lookup, so tabbing through an already
      // resolved field does not search again.
      if (!txtAlias.Font.Underline)
      {
        EnableInput(false);

        WriteTrace(Environment.NewLine + string.Format("Evaluating '{0}'", txtAlias.Text));
        // The server box is cleared first, so a lookup that finds no server does not leave the
        // previous value beside the new address.
        txtExServer.Text = "";
        LookupUser(txtAlias.Text);

        EnableInput(true);
      }
    }

    private void btnAutoDiscover_Click(object sender, EventArgs e)
    {
      DoAutoDiscover(txtAlias.Text);
    }

    private void btnConfigure_Click(object sender, EventArgs e)
    {
      // Validation runs in a fixed order (address, server, profile name). It stops at the first
      // missing value and focuses that control.
      string sel = GetSelectedProfile();

      if (string.IsNullOrEmpty(txtAlias.Text))
      {
        MessageBox.Show(this, "The email address of the primary mailbox is missing!", Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        txtAlias.Focus();
        return;
      }
      else
      {
        _email = txtAlias.Text;
      }

      if (string.IsNullOrEmpty(txtExServer.Text))
      {
        MessageBox.Show(this, "The name of the Exchange server is missing!", Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        txtExServer.Focus();
        return;
      }
      else
      {
        _serverName = txtExServer.Text;
      }

      if (string.IsNullOrEmpty(sel))
      {
        MessageBox.Show(this, "You must supply the name of a new profile to create " + Environment.NewLine +
                             "or select an existing profile to modify!", Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        cboProfile.Focus();
        return;
      }
      else
      {
        // Any profile other than the agent profile needs an explicit Yes, and No is the default
        // button.
        if (!sel.Equals(IA_PROFILE))
        {
          DialogResult result = MessageBox.Show(this, string.Format("Are you sure you want to configure the {0} profile?", sel),
                                                Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
          if (result != DialogResult.Yes) return;
        }

        // Test is enabled only when ConfigureProfile got back both a mailbox DN and a server DN.
        btnTest.Enabled = ConfigureProfile(sel, _email, _serverName, chkEncrypt.Checked, chkNoPF.Checked, chkAllowUI.Checked,
                                            radioExchange2010.Checked, radioExchange2013.Checked, txtCAS.Text);
      }
    }

    private void btnUse_Click(object sender, EventArgs e)
    {
      const string REG_INTERNET = @"Software\welvitec\welvitecAgent";
      string sel = GetSelectedProfile();

      try
      {
        if (string.IsNullOrEmpty(sel))
        {
          MessageBox.Show(this, "You haven't selected a profile to use!", Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          cboProfile.Focus();
          return;
        }
        else
        {
          if (!sel.Equals(IA_PROFILE))
          {
            DialogResult result = MessageBox.Show(this, string.Format("Are you sure you want the welvitecAgent server " + Environment.NewLine +
                                                  "to use the profile named '{0}'?", sel),
                                                  Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
              cboProfile.Focus();
              return;
            }
          }
        }

        // The key is opened for writing and must already exist. If it does not, OpenSubKey returns
        // null and the resulting exception is only traced, as is any access failure.
        RegistryKey regIntern = Registry.LocalMachine.OpenSubKey(REG_INTERNET, true);
        regIntern.SetValue("ExProfile", sel);
        WriteTrace(string.Format("Set 'ExProfile'='{0}' under {1}", sel, regIntern.Name));
        regIntern.Close();
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Error setting 'ExProfile' to '{0}': {1}", sel, exptn.Message));
      }
    }

    private void btnTest_Click(object sender, EventArgs e)
    {
      string sel = GetSelectedProfile();

      if (string.IsNullOrEmpty(sel))
      {
        MessageBox.Show(this, "You haven't selected a profile to test!", Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        cboProfile.Focus();
      }
      else
      {
        WriteTrace(string.Format("Testing profile '{0}'", sel));
        // Use is enabled only after a successful logon test of the selected profile; selecting
        // another profile disables it again.
        bool ok = Logon(sel);
        btnUse.Enabled = ok;
      }
    }

    private void btnLogonEx_Click(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(txtAlias.Text))
      {
        MessageBox.Show("Missing alias!");
        return;
      }
      if (string.IsNullOrEmpty(txtExServer.Text))
      {
        MessageBox.Show("Missing server!");
        return;
      }

      // Tries a direct mailbox logon from the two boxes, without creating or using a profile.
      Logon(txtAlias.Text, txtExServer.Text);
    }

    private void chkPwd_CheckedChanged(object sender, EventArgs e)
    {
      txtPwd.Enabled = chkPwd.Checked;
    }

    private void radioExchange2013_CheckedChanged(object sender, EventArgs e)
    {
      // The CAS box can be edited only for the Exchange 2013 option, because only that path in
      // ConfigureProfile writes the RPC proxy server.
      txtCAS.Enabled = radioExchange2013.Checked;
    }

    private void cboProfile_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Any selection, including the one made in code by LoadProfiles, reloads that profile's
      // settings. Use is always disabled afterwards, so the new selection must be tested first.
      string sel = GetSelectedProfile();

      if (!string.IsNullOrEmpty(sel)) LoadProfileProps(sel);

      EnableInput(true);
      btnUse.Enabled = false;
    }
    #endregion

    #region private methods
    //---- PRIVATE METHODS
    private string FindUserEmail(string cn)
    {
      try
      {
        // Finds the object whose legacyExchangeDN equals the given DN and returns its mail
        // attribute. If nothing matches, FindOne returns null and GetPropValue throws; the catch
        // traces that and the method returns an empty string.
        string Filter = string.Format("(legacyExchangeDN={0})", EscapeLdapFilter(cn));
        string[] PropList = { "mail" };

        using (DirectorySearcher searcher = new DirectorySearcher(Filter, PropList))
        {
          SearchResult found = searcher.FindOne();
          return GetPropValue(found, "mail");
        }
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Exception in FindUserEmail for {0}: {1}", cn, exptn.Message));
      }

      return string.Empty;
    }

    /// <summary>
    /// Replaces the five filter metacharacters with a backslash and two hex digits, so input is
    /// matched literally. For example "a*b(c)" becomes "a\2ab\28c\29", and null yields an empty
    /// string.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
      if (value == null) return string.Empty;

      StringBuilder sb = new StringBuilder(value.Length);
      foreach (char ch in value)
      {
        switch (ch)
        {
          case '\\': sb.Append(@"\5c"); break;
          case '*':  sb.Append(@"\2a"); break;
          case '(':  sb.Append(@"\28"); break;
          case ')':  sb.Append(@"\29"); break;
          case '\0': sb.Append(@"\00"); break;
          default:   sb.Append(ch); break;
        }
      }
      return sb.ToString();
    }

    private void LookupUser(string value)
    {
      // An empty value only clears the resolved mark; no search is made.
      if (string.IsNullOrEmpty(value))
      {
        SetResolved(false);
        return;
      }

      try
      {
        // Binds to the global catalog's RootDSE just to read defaultNamingContext, then searches
        // the global catalog from that naming context.
        string LdapPath = "GC://RootDSE";

        using (DirectoryEntry root = new DirectoryEntry(LdapPath))
        {
          string dnc = (string)root.Properties["defaultNamingContext"].Value;
          using (DirectoryEntry searchRoot = new DirectoryEntry("GC://" + dnc))
          {
            using (DirectorySearcher searcher = new DirectorySearcher(searchRoot))
            {
              string escaped = EscapeLdapFilter(value);
              // A value containing '@' is matched as a substring of any smtp: proxy address, with
              // wildcards on both sides. Otherwise it must equal the mail nickname or the display
              // name exactly, so "jdoe" matches mailNickname=jdoe but not jdoe2.
              if (value.Contains("@"))
                searcher.Filter = "(&(objectCategory=person)(objectClass=user)(proxyAddresses=*smtp:" + escaped + "*))";
              else
                searcher.Filter = @"(&(objectCategory=person)(objectClass=user)(|(mailNickname=" + escaped + @")(displayName=" + escaped + @")))";

              // Only these two attributes are loaded; GetPropValue returns an empty string for
              // either one the object lacks.
              searcher.PropertiesToLoad.Add("mail");
              searcher.PropertiesToLoad.Add("msExchHomeServerName");

              SearchResult found = searcher.FindOne();
              if (found == null)
              {
                WriteTrace(string.Format(@"AD lookup in GC://{0} returned no match using '{1}'", dnc, searcher.Filter));
              }
              else
              {
                // Suppresses the TextChanged reset while the boxes are filled from the search
                // result.
                _ignoreChange = true;
                _email = GetPropValue(found, "mail");
                string homeServer = GetPropValue(found, "msExchHomeServerName");
                WriteTrace(string.Format("AD lookup found match on '{0}'", value));

                txtAlias.Text = _email;
                // The fields are marked resolved only when a home server is known; an address
                // alone leaves them plain. For example, a home server value ending in "cn=EX01"
                // puts EX01 in the server box.
                if (!string.IsNullOrEmpty(homeServer))
                {
                  _serverName = GetExServerName(homeServer);
                  txtExServer.Text = _serverName;
                  SetResolved(true);
                }
              }
            }
          }
        }
        _ignoreChange = false;
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Exception in LookupUser for {0}: {1}", value, exptn.Message));
      }
    }

    private void DoAutoDiscover(string email)
    {
      if (string.IsNullOrEmpty(email))
        return;

      EnableInput(false);

      // hops starts at 10 and is passed by reference, so Discover can change it.
      int hops = 10;
      System.Net.NetworkCredential creds = null;

      if (chkPwd.Checked)
      {
        // Takes the text after the first backslash, so "CORP\jdoe" gives "jdoe". With no
        // backslash, IndexOf returns -1 and the whole text is used.
        string user = txtUser.Text.Substring(txtUser.Text.IndexOf("\\") + 1);
        creds = new System.Net.NetworkCredential(user, txtPwd.Text);
      }

      // A null response leaves the boxes unchanged and only re-enables input.
      Autodiscover.AutodiscoverResponseXml response = _autoDiscover.Discover(email, creds, ref hops, true);

      if (response != null)
      {
        if (response.ErrorResponse != null)
        {
          WriteTrace(response.ErrorResponse.Error.Message);
          txtExServer.Text = "";
          SetResolved(false);
        }
        else
        {
          // Each protocol entry is handled on its own: EXCH supplies the server and version, and
          // EXPR supplies the host shown in the CAS box.
          foreach (Autodiscover.ProtocolXml protoxml in response.OutlookData.Account.Protocol)
          {
            if (protoxml.Type.Equals("EXCH"))
            {
              _serverName = protoxml.Server;
              // When Server is empty, the name is taken from the last '=' segment of ServerDN.
              if (string.IsNullOrEmpty(_serverName) && !string.IsNullOrEmpty(protoxml.ServerDN))
                _serverName = GetExServerName(protoxml.ServerDN);

              txtExServer.Text = _serverName;

              string ver = GetExServerVersion(protoxml.ServerVersion);

              // A 14.x server checks both RPC encryption and Ignore No PF. A 15.x server selects
              // Exchange 2013, whose CheckedChanged handler enables the CAS box.
              if (ver.StartsWith("14."))
              {
                chkEncrypt.Checked = true;
                chkNoPF.Checked = true;
              }
              
              if (ver.StartsWith("15."))
              {
                radioExchange2013.Checked = true;
              }

              WriteTrace(
                  string.Format("Autodiscover request returned{0}   Server:{1},{0}   ServerDN:{2},{0}   ServerVersion:{3}",
                                Environment.NewLine, protoxml.Server, protoxml.ServerDN, ver));
            }

            if (protoxml.Type.Equals("EXPR"))
            {
              txtCAS.Text = protoxml.Server;
            }
          }

          // The resolved mark is set only after all box assignments, because each assignment to
          // txtExServer runs through TextChanged and removes the underline.
          SetResolved(true);
        }
      }

      EnableInput(true);
    }

    private string GetPropValue(SearchResult result, string propName)
    {
      // Returns the attribute's first value, or an empty string when it has none; result must not
      // be null.
      return result.Properties[propName].Count > 0 ? result.Properties[propName][0].ToString() : "";
    }

    private string GetExServerName(string value)
    {
      // Keeps the text after the last '=', so "/o=Org/ou=Site/cn=Servers/cn=EX01" gives "EX01".
      // Null, empty or '='-free input is returned unchanged.
      int index = string.IsNullOrEmpty(value) ? -1 : value.LastIndexOf("=");
      if (index > -1) return value.Substring(index + 1);

      return value;
    }

    private string GetExServerVersion(string value)
    {
      // Parses the hex value into a binary string and reads fixed fields from the left of a
      // 32-digit string: major from digits 4 to 9, minor from 10 to 15, and build from 17 to 31,
      // skipping digit 16. Convert.ToString drops leading zeros, and only a 31-digit result is
      // padded back to 32. For example, digits 4 to 9 of 001110 give major 14.
      string bin = Convert.ToString(Convert.ToInt32(value, 16), 2);
      if (bin.Length == 31) bin = "0" + bin;
      int major = Convert.ToInt32(bin.Substring(4, 6), 2);
      int minor = Convert.ToInt32(bin.Substring(10, 6), 2);
      int build = Convert.ToInt32(bin.Substring(17, 15), 2);

      return string.Format("{0}.{1}.{2}", major, minor, build);
    }

    private string GetSelectedProfile()
    {
      // Returns the combo's text, so a typed name that is not in the list is returned too; this
      // lets Configure create a new profile.
      return cboProfile.Text;
    }

    private void SetResolved(bool resolved)
    {
      // The underline is the form's only record of "resolved", and the Leave handlers test it.
      // Both boxes get the same new Font, and the previous fonts are disposed once they have been
      // replaced.
      FontStyle fs = resolved ? FontStyle.Underline : FontStyle.Regular;
      Font font = new Font(this.Font, fs);
      Font oldAlias = txtAlias.Font;
      Font oldServer = txtExServer.Font;

      txtAlias.Font = font;
      txtExServer.Font = font;
      oldAlias.Dispose();
      oldServer.Dispose();
    }

    private void LoadProfiles()
    {
      cboProfile.Items.Clear();

      try
      {
        const string REG_PROFILES = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
        // If the Profiles key is absent, OpenSubKey returns null and only the agent profile is
        // listed.
        RegistryKey regProfiles = Registry.CurrentUser.OpenSubKey(REG_PROFILES);

        List<string> astrProfiles = new List<string>();
        if (regProfiles != null)
        {
          astrProfiles.AddRange(regProfiles.GetSubKeyNames());
          regProfiles.Close();
        }
        // The agent profile is always offered, even before it exists, so it can be created.
        // Key names are case-insensitive, and Mono's registry returns them in lower case, so the
        // agent profile is found whatever its case and listed once, under its own name.
        int iAgent = astrProfiles.FindIndex(p => p.Equals(IA_PROFILE, StringComparison.OrdinalIgnoreCase));
        if (iAgent < 0) astrProfiles.Add(IA_PROFILE); else astrProfiles[iAgent] = IA_PROFILE;

        cboProfile.Items.AddRange(astrProfiles.ToArray());

        // Setting SelectedIndex on the freshly filled list raises SelectedIndexChanged, which
        // loads the agent profile's properties.
        int iProfile = cboProfile.FindStringExact(IA_PROFILE);
        cboProfile.SelectedIndex = iProfile;
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("LoadProfiles error: {0}", exptn.Message));
      }
    }

    /// <summary>
    /// Creates the named profile if needed and replaces its Exchange service with a new one
    /// configured from the arguments. It reports success only when the store provider ends up with
    /// both a mailbox DN and a server DN. The encryption and Ignore No PF flags are applied
    /// afterwards, straight into the profile's registry key. The profile, service, provider and
    /// property-bag objects held in locals are released in finally on every exit.
    /// </summary>
    private bool ConfigureProfile(string name, string mbx, string serverName, bool encrypt, bool ignoreNoPF, bool allowUI,
                                  bool exch2010, bool exch2013, string cas)
    {
      ProfMan.Profile oProfile = null;
      ProfMan.Profiles oProfiles = null;
      ProfMan.Service msems = null;
      ProfMan.Services services = null;
      ProfMan.Provider provider = null;
      ProfMan.PropertyBag pb = null;

      try
      {
        oProfiles = ProfManLoader.new_Profiles();
        try
        {
          // Any exception from the name lookup is treated as "no such profile".
          oProfile = oProfiles[name];
        }
        catch { }

        if (oProfile == null)
        {
          WriteTrace(@"Creating new profile '" + name + "'");
          oProfile = oProfiles.Add(name, false, false, (int)this.Handle);
        }
        else
        {
          WriteTrace(@"Updating existing profile '" + name + "'");
        }


        services = oProfile.Services;
        // delete the existing MSEMS service as we're reconfiguring
        try
        {
          if (services.Count > 0)
          {
            // ProfMan collections are indexed from 1, hence the loop over 1..Count. Only the first
            // MSEMS service found is deleted, and errors while deleting are ignored.
            for (int i = 1; i < services.Count + 1; i++)
            {
              if (services[i].ServiceName.Equals("MSEMS"))
              {
                WriteTrace(@"Deleting existing MSEMS service");
                services.Delete(i);
                break;
              }
            }
          }
        }
        catch { }

        // The new service is added after the old one is removed, so its settings come from the
        // property bag built below.
        msems = services.Add("MSEMS", "Microsoft Exchange", false, 0);

        pb = ProfManLoader.new_PropertyBag();
        pb.Add(PR_PROFILE_UNRESOLVED_NAME,   mbx);
        pb.Add(PR_PROFILE_UNRESOLVED_SERVER, serverName);
        pb.Add(PR_PROFILE_CONFIG_FLAGS,      1);

        // Only the Exchange 2013 option sets the RPC proxy server, its flags and the auth
        // packages, and it uses its own connect-flags value. Every other option sets connect flags
        // to 4.
        if (exch2013)
        {
          pb.Add(PR_PROFILE_RPC_PROXY_SERVER,              cas);
          pb.Add(PR_PROFILE_RPC_PROXY_SERVER_FLAGS,        1);
          pb.Add(PR_PROFILE_RPC_PROXY_SERVER_AUTH_PACKAGE, 2);
          pb.Add(PR_PROFILE_AUTH_PACKAGE,                  10);
          pb.Add(PR_PROFILE_CONNECT_FLAGS,                 32772);
        }
        else
        {
          pb.Add(PR_PROFILE_CONNECT_FLAGS,      4);
        }

        WriteTrace(string.Format("Configuring MSEMS service for {0} using Server: {1}, Mailbox: {2}, EncryptData: {3}, IgnoreNoPF: {4}, AllowUI: {5}",
                                    name, serverName, mbx, encrypt, ignoreNoPF, allowUI));

        // With Allow UI the service can show its modal configuration dialog; otherwise
        // configuration runs with no UI.
        ServiceConfigureUIEnum eUI = allowUI ? ServiceConfigureUIEnum.ServiceConfigureUIEnumModal
                                             : ServiceConfigureUIEnum.ServiceConfigureUIEnumNone;
        msems.Configure(eUI, (int)this.Handle, pb);

        // Providers are also indexed from 1; the first one whose ResourceType equals
        // MAPI_STORE_PROVIDER is kept.
        for (int i = 1; i < msems.Providers.Count + 1; i++)
        {
          if (msems.Providers[i].ResourceType.Equals(MAPI_STORE_PROVIDER))
          {
            provider = msems.Providers[i];
            break;
          }
        }

        if (provider == null)
        {
          WriteTrace(string.Format("Failed to configure MSEMS service for {0}; provider is null", name));
          return false;
        }

        // Both DNs are read back from the provider's profile section after Configure, and either
        // one being empty counts as failure.
        string legacyDN = Convert.ToString(provider.ProfSect[PR_PROFILE_MAILBOX]);
        string serverDN = Convert.ToString(provider.ProfSect[PR_PROFILE_SERVER_DN]);
        if (string.IsNullOrEmpty(legacyDN) || string.IsNullOrEmpty(serverDN))
        {
          WriteTrace(string.Format("Failed to configure MSEMS service for {0}; MailboxDN: {1}, ServerDN: {2}", name, legacyDN, serverDN));
          return false;
        }

        // The flags are touched only when requested, and SetProfileProps only sets bits, never
        // clears them.
        if (encrypt || ignoreNoPF)
          SetProfileProps(name, encrypt, ignoreNoPF);

        if (exch2013)
        {
          // Exchange 2013 profiles also get a two-byte binary value in the profile's registry key.
          SetProfileProp(name, "000b3a03", new byte[] { 0x01, 0x00 }, RegistryValueKind.Binary);
        }

        WriteTrace(string.Format("Successfully configured MSEMS service for {0}, legacyExchangeDN: {1}, serverDN: {2}", name, legacyDN, serverDN));
        return true;
      }
      catch (Exception exptn)
      {
        WriteTrace(exptn.Message);
      }
      finally
      {
        if (pb != null) Marshal.FinalReleaseComObject(pb);
        if (msems != null) Marshal.FinalReleaseComObject(msems);
        if (services != null) Marshal.FinalReleaseComObject(services);
        if (oProfile != null) Marshal.FinalReleaseComObject(oProfile);
        if (oProfiles != null) Marshal.FinalReleaseComObject(oProfiles);
        if (provider != null) Marshal.FinalReleaseComObject(provider);
      }

      // Reached only after an exception has been traced.
      return false;
    }

    /// <summary>
    /// Writes one value into the profile's subkey named by IDENTITY_UID, under the current user's
    /// Profiles key. If the key is missing, OpenSubKey returns null, and that failure, like any
    /// write failure, is only traced.
    /// </summary>
    private void SetProfileProp(string profile, string name, object value, RegistryValueKind kind)
    {
      const string IDENTITY_UID = "13dbb0c8aa05101a9bb000aa002fc45a";
      const string REG_PROFILE = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}\" + IDENTITY_UID;

      try
      {
        RegistryKey regProfile = Registry.CurrentUser.OpenSubKey(string.Format(REG_PROFILE, profile), true);
        regProfile.SetValue(name, value, kind);
        regProfile.Close();
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Error setting props on {0}: {1}", profile, exptn.Message));
      }
    }

    /// <summary>
    /// Sets bit 0x40 in byte 1 of 00036606 for encrypt and bit 0x80 in byte 1 of 00036604 for
    /// ignoreNoPF, keeping the other bits. For example, an existing {0x00,0x04,0x00,0x00} becomes
    /// {0x00,0x44,0x00,0x00} for encrypt. A missing value is created as four bytes with only that
    /// bit set. LoadProfileProps reads the same bits back into the check boxes.
    /// </summary>
    private void SetProfileProps (string profile, bool encrypt, bool ignoreNoPF)
    {
      const string IDENTITY_UID = "13dbb0c8aa05101a9bb000aa002fc45a";
      const string REG_PROFILE = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}\" + IDENTITY_UID;
      
      try
      {
        RegistryKey regProfile = Registry.CurrentUser.OpenSubKey(string.Format(REG_PROFILE, profile), true);
        object val;
        byte[] bin;

        if (encrypt)
        {
          val = regProfile.GetValue("00036606", null);
          if (val != null)
          {
            bin = (byte[])val;
            bin[1] |= 0x40;
            regProfile.SetValue("00036606", bin, RegistryValueKind.Binary);
          }
          else
          {
            regProfile.SetValue("00036606", new byte[] { 0, 0x40, 0, 0 }, RegistryValueKind.Binary);
          }
        }

        if (ignoreNoPF)
        {
          val = regProfile.GetValue("00036604", null);
          if (val != null)
          {
            bin = (byte[])val;
            bin[1] |= 0x80;
            regProfile.SetValue("00036604", bin, RegistryValueKind.Binary);
          }
          else
          {
            regProfile.SetValue("00036604", new byte[] { 0, 0x80, 0, 0 }, RegistryValueKind.Binary);
          }
        }
        regProfile.Close();
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Error setting props on {0}: {1}", profile, exptn.Message));
      }
    }

    /// <summary>
    /// Fills the form from the named profile. It finds the MSEMS store provider, maps the stored
    /// mailbox DN to an address through FindUserEmail, shows the server name from the server DN,
    /// and reads the two flag bits from the registry. The buttons are set to match: a profile with
    /// no Exchange store allows Configure only, a missing DN disables Test, and a complete profile
    /// enables Configure and Test.
    /// </summary>
    private void LoadProfileProps(string profName)
    {
      const string IDENTITY_UID = "13dbb0c8aa05101a9bb000aa002fc45a";
      const string REG_PROFILE = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}\" + IDENTITY_UID;
      ProfMan.Profiles oProfiles = null;
      ProfMan.Profile oProfile = null;
      ProfMan.Services services = null;
      ProfMan.Service msems = null;
      ProfMan.Provider exch = null;

      try
      {
        oProfiles = ProfManLoader.new_Profiles();
        if (oProfiles == null)
        {
          WriteTrace(@"Unable to instatiate Profiles object");
          btnUse.Enabled = false;
          btnTest.Enabled = false;
          btnConfigure.Enabled = false;
          return;
        }

        oProfile = oProfiles[profName];
        if (oProfile == null)
        {
          WriteTrace(string.Format("failed to load Profile object for '{0}'", profName));
          btnUse.Enabled = false;
          btnTest.Enabled = false;
          btnConfigure.Enabled = false;
          return;
        }

        services = oProfile.Services;

        // Stops at the first MSEMS service that has a store provider; a service without one is
        // passed over and the search continues.
        for (int i = 1; i < services.Count + 1; i++)
        {
          if (services[i].ServiceName.Equals("MSEMS"))
          {
            msems = services[i];
            for (int j = 1; j < msems.Providers.Count + 1; j++)
            {
              if (msems.Providers[j].ResourceType.Equals(MAPI_STORE_PROVIDER))
              {
                exch = msems.Providers[j];
                break;
              }
            }
            if (exch != null) break;
          }
        }

        // A profile without an Exchange store is treated like a new one: the boxes are cleared and
        // refilled from a directory lookup of the signed-in user.
        if (exch == null)
        {
          WriteTrace(string.Format("'{0}' is not a valid Exchange profile", profName));
          txtExServer.Text = "";
          txtAlias.Text = "";
          LookupUser(Environment.UserName);

          btnUse.Enabled = false;
          btnConfigure.Enabled = true;
          btnTest.Enabled = false;

          return;
        }
        else
        {
          WriteTrace(string.Format("Loading props for '{0}':", profName));
        }

        bool isIncomplete = false;
        string legacyDN = Convert.ToString(exch.ProfSect[PR_PROFILE_MAILBOX]);
        WriteTrace(string.Format("  {0} = {1}", "PR_PROFILE_MAILBOX", legacyDN));
        if (string.IsNullOrEmpty(legacyDN))
        {
          txtAlias.Text = "";
          _email = "";
          SetResolved(false);
          isIncomplete = true;
        }
        else
        {
          // If the DN does not map to an address, the address box keeps whatever it held before.
          string value = FindUserEmail(legacyDN);
          if (!string.IsNullOrEmpty(value))
          {
            _email = value;
            // _ignoreChange brackets the assignment, so TextChanged does not undo the resolved
            // mark set next.
            _ignoreChange = true;
            txtAlias.Text = _email;
            SetResolved(true);
            _ignoreChange = false;
          }
        }

        string serverDN = Convert.ToString(exch.ProfSect[PR_PROFILE_SERVER_DN]);
        WriteTrace(string.Format("  {0} = {1}", "PR_SERVER_DN", serverDN));
        if (string.IsNullOrEmpty(serverDN))
        {
          txtExServer.Text = "";
          SetResolved(false);
          isIncomplete = true;
        }
        else
        {
          _serverName = GetExServerName(serverDN);
          _ignoreChange = true;
          txtExServer.Text = _serverName;
          SetResolved(true);
          _ignoreChange = false;
        }

        // With either DN missing the profile cannot be tested, and the registry flags are not
        // read.
        if (isIncomplete)
        {
          chkEncrypt.Checked = false;
          chkNoPF.Checked = false;
          btnTest.Enabled = false;
          return;
        }

        // Opened read-only. A missing key gives null, and the resulting exception lands in the
        // catch below.
        RegistryKey regProfile = Registry.CurrentUser.OpenSubKey(string.Format(REG_PROFILE, profName), false);
        object val = regProfile.GetValue("00036606", null);
        if (val != null)
        {
          byte[] bin = (byte[])val;
          // Byte 1, bit 0x40 drives the encryption box, so {0x00,0x44,...} checks it; an absent
          // value leaves the box unchecked.
          chkEncrypt.Checked = ((bin[1] & 0x40) == 0x40);
          WriteTrace(string.Format("  {0} = {1}", "ConnectEncryptData", chkEncrypt.Checked));
        }
        else
        {
          chkEncrypt.Checked = false;
        }

        val = regProfile.GetValue("00036604", null);
        if (val != null)
        {
          byte[] bin = (byte[])val;
          // Byte 1, bit 0x80 drives the Ignore No PF box, so {0x00,0x80,...} checks it.
          chkNoPF.Checked = ((bin[1] & 0x80) == 0x80);
          WriteTrace(string.Format("  {0} = {1}", "ConnectIgnoreNoPF", chkNoPF.Checked));
        }
        else
        {
          chkNoPF.Checked = false;
        }
        regProfile.Close();

        btnConfigure.Enabled = true;
        btnTest.Enabled = true;
      }
      catch (Exception exptn)
      {
        WriteTrace(string.Format("Error getting props for {0}: {1}", profName, exptn.Message));
      }
      finally
      {
        // The COM objects are released in reverse order of acquisition.
        if (exch != null) Marshal.FinalReleaseComObject(exch);
        if (msems != null) Marshal.FinalReleaseComObject(msems);
        if (services != null) Marshal.FinalReleaseComObject(services);
        if (oProfile != null) Marshal.FinalReleaseComObject(oProfile);
        if (oProfiles != null) Marshal.FinalReleaseComObject(oProfiles);
      }
    }

    /// <summary>
    /// Logon to named profile
    /// </summary>
    /// <param name="profName">name of profile to test</param>
    /// <returns>Logon status</returns>
    private bool Logon(string profName)
    {
      RDOSession session = null;
      this.Cursor = Cursors.WaitCursor;

      try
      {
        session = RedemptionLoader.new_RDOSession();
        if (session == null)
        {
          WriteTrace("xxx Failed to create RDOSession object, unable to test profile!");
          return false;
        }

        WriteTrace(string.Format(@"*** Calling Logon for profile '{0}' ***", profName));
        try
        {
          // The password argument is left as Type.Missing.
          session.Logon(profName, Type.Missing, false, true, this.Handle, true);
        }
        catch (Exception excptn1)
        {
          WriteTrace(string.Format("xxx Logon failed for '{0}': {1}", profName, excptn1.Message));
          return false;
        }

        if (!session.LoggedOn)
        {
          WriteTrace("xxx Logon failed for  " + profName);
          return false;
        }

        // A logon counts as working only if the stores collection, the default store and its root
        // folder can all be read. Each step is traced, so the log shows how far it got.
        WriteTrace("**+ LoggedOn = True, trying to retrieve Stores collection +**");
        RDOStores rdostores = session.Stores;
        WriteTrace("**+ Logon: retrieved stores collection +**");

        RDOStore rdodefaultStore = rdostores.DefaultStore;
        WriteTrace("*++ Logon: retrieved default store ++*");

        RDOFolder rdoroot = rdodefaultStore.RootFolder;
        WriteTrace("+++ Logon success: retrieved root folder of default store +++");

        return true;
      }
      catch (Exception excptn)
      {
        WriteTrace(string.Format("xxx Exception during logon test of profile '{0}': {1}", profName, excptn.Message));
      }
      finally
      {
        // The cursor is restored, and the session is logged off and released, on every exit path,
        // including the early returns.
        Cursor = Cursors.Default;
        if (session != null)
        {
          if (session.LoggedOn) session.Logoff();
          Marshal.ReleaseComObject(session);
          session = null;
        }
      }

      return false;
    }

    /// <summary>
    /// Logon to Exchange server using alias
    /// </summary>
    /// <param name="alias">mailbox alias</param>
    /// <param name="server">Exchange server</param>
    /// <returns>Logon status</returns>
    private bool Logon(string alias, string server)
    {
      RDOSession session = null;
      this.Cursor = Cursors.WaitCursor;

      try
      {
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(server)) return false;

        session = RedemptionLoader.new_RDOSession();
        if (session == null)
        {
          WriteTrace("xxx Failed to create RDOSession object, unable to test profile!");
          return false;
        }

        WriteTrace(string.Format(@"*** Calling LogonExchangeMailbox for {0}\{1} ***", server, alias));
        try
        {
          // Addresses containing onmicrosoft.com log on with the typed password and UseROH set.
          // All others call LogonExchangeMailbox without explicit credentials.
          if (alias.Contains("onmicrosoft.com"))
          {
            WriteTrace("   supplying credentials, setting ROH = true   ");
            session.ExchangeConnectionProperties.Credentials_UserName = alias;
            session.ExchangeConnectionProperties.Credentials_Password = txtPwd.Text;
            session.ExchangeConnectionProperties.UseROH = true;
            session.ParentWindow = this.Handle;
          }
          session.LogonExchangeMailbox(alias, server);
        }
        catch (Exception excptn1)
        {
          WriteTrace(string.Format("xxx LogonExchangeMailbox failed for {0}\\{1}: {2}", server, alias, excptn1.Message));
          return false;
        }

        if (!session.LoggedOn)
        {
          WriteTrace(string.Format("xxx LogonExchangeMailbox failed for {0}\\{1}", server, alias));
          return false;
        }

        WriteTrace("**+ LoggedOn = True, trying to retrieve Stores collection +**");
        RDOStores rdostores = session.Stores;
        WriteTrace("**+ Logon: retrieved stores collection +**");

        RDOStore rdodefaultStore = rdostores.DefaultStore;
        WriteTrace("*++ Logon: retrieved default store ++*");

        RDOFolder rdoroot = rdodefaultStore.RootFolder;
        WriteTrace("+++ Logon success: retrieved root folder of default store +++");

        return true;
      }
      catch (Exception excptn)
      {
        WriteTrace(string.Format("xxx Exception during logon test using {0}\\{1}: {2}", server, alias, excptn.Message));
      }
      finally
      {
        Cursor = Cursors.Default;
        if (session != null)
        {
          if (session.LoggedOn) session.Logoff();
          Marshal.ReleaseComObject(session);
          session = null;
        }
      }

      return false;
    }

    /// <summary>
    /// Internal so code elsewhere in the assembly can write to the same trace.
    /// </summary>
    internal void WriteTrace(string msg)
    {
      WriteTrace(msg, false);
    }

    private void WriteTrace(string msg, bool init)
    {
      // The log sits next to the executing assembly and is appended to on every call; any file
      // error is swallowed, so tracing never stops the operation.
      string filepath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "welvitec Profile Generator.log");
      
      try
      {
        using (StreamWriter file = File.AppendText(filepath))
        {
          file.WriteLine(msg);
        }
      }
      catch {}

      // With init set, the message goes only to the file. Otherwise it is also appended to the
      // result box, which is repainted and scrolled to the end at once, because callers may be
      // blocking the UI thread.
      if (!init)
      {
        txtResult.Text += msg + Environment.NewLine;
        txtResult.Refresh();
        txtResult.SelectionStart = txtResult.Text.Length;
        txtResult.ScrollToCaret();
      }
    }

    private void EnableInput(bool enable)
    {
      // Configure's enabled state follows the two boxes, not the argument: it is enabled whenever
      // both hold text, even while input is being disabled.
      this.Cursor = (enable ? Cursors.Default : Cursors.WaitCursor);
      txtAlias.Enabled = enable;
      txtExServer.Enabled = enable;
      btnConfigure.Enabled = !string.IsNullOrEmpty(txtAlias.Text) && !string.IsNullOrEmpty(txtExServer.Text);
    }
    #endregion

    #region Windows Form Designer generated code
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: creates and places the controls and wires the button, combo, check-box and
    /// radio handlers. The constructor adds the Leave and server TextChanged handlers afterwards.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(ProfGen));
      this.txtAlias = new TextBox();
      this.txtExServer = new TextBox();
      this.LblEmail = new Label();
      this.LblExServer = new Label();
      this.txtResult = new TextBox();
      this.btnConfigure = new Button();
      this.label1 = new Label();
      this.btnTest = new Button();
      this.chkEncrypt = new CheckBox();
      this.chkNoPF = new CheckBox();
      this.label2 = new Label();
      this.txtUser = new TextBox();
      this.cboProfile = new ComboBox();
      this.btnAutoDiscover = new Button();
      this.btnUse = new Button();
      this.btnLogonEx = new Button();
      this.txtPwd = new TextBox();
      this.chkPwd = new CheckBox();
      this.label3 = new Label();
      this.radioExchange2010 = new RadioButton();
      this.radioExchange2013 = new RadioButton();
      this.radioOffice365 = new RadioButton();
      this.lblCAS = new Label();
      this.txtCAS = new TextBox();
      this.chkAllowUI = new CheckBox();
      this.SuspendLayout();
      // 
      // txtAlias
      // 
      this.txtAlias.AcceptsReturn = true;
      this.txtAlias.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtAlias.BackColor = SystemColors.Window;
      this.txtAlias.Cursor = Cursors.IBeam;
      this.txtAlias.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtAlias.ForeColor = SystemColors.WindowText;
      this.txtAlias.Location = new Point(111, 57);
      this.txtAlias.MaxLength = 0;
      this.txtAlias.Name = "txtAlias";
      this.txtAlias.RightToLeft = RightToLeft.No;
      this.txtAlias.Size = new Size(302, 20);
      this.txtAlias.TabIndex = 1;
      this.txtAlias.TextChanged += new EventHandler(this.txtAlias_TextChanged);
      // 
      // txtExServer
      // 
      this.txtExServer.AcceptsReturn = true;
      this.txtExServer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtExServer.BackColor = SystemColors.Window;
      this.txtExServer.Cursor = Cursors.IBeam;
      this.txtExServer.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.txtExServer.ForeColor = SystemColors.WindowText;
      this.txtExServer.Location = new Point(111, 84);
      this.txtExServer.MaxLength = 0;
      this.txtExServer.Name = "txtExServer";
      this.txtExServer.RightToLeft = RightToLeft.No;
      this.txtExServer.Size = new Size(302, 20);
      this.txtExServer.TabIndex = 4;
      // 
      // LblEmail
      // 
      this.LblEmail.BackColor = SystemColors.Control;
      this.LblEmail.Cursor = Cursors.Default;
      this.LblEmail.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.LblEmail.ForeColor = SystemColors.ControlText;
      this.LblEmail.Location = new Point(12, 59);
      this.LblEmail.Name = "LblEmail";
      this.LblEmail.RightToLeft = RightToLeft.No;
      this.LblEmail.Size = new Size(93, 17);
      this.LblEmail.TabIndex = 0;
      this.LblEmail.Text = "&Email";
      // 
      // LblExServer
      // 
      this.LblExServer.BackColor = SystemColors.Control;
      this.LblExServer.Cursor = Cursors.Default;
      this.LblExServer.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.LblExServer.ForeColor = SystemColors.ControlText;
      this.LblExServer.Location = new Point(12, 86);
      this.LblExServer.Name = "LblExServer";
      this.LblExServer.RightToLeft = RightToLeft.No;
      this.LblExServer.Size = new Size(93, 17);
      this.LblExServer.TabIndex = 3;
      this.LblExServer.Text = "E&xchange Server";
      // 
      // txtResult
      // 
      this.txtResult.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.txtResult.Location = new Point(12, 224);
      this.txtResult.Multiline = true;
      this.txtResult.Name = "txtResult";
      this.txtResult.ReadOnly = true;
      this.txtResult.ScrollBars = ScrollBars.Both;
      this.txtResult.Size = new Size(536, 309);
      this.txtResult.TabIndex = 8;
      // 
      // btnConfigure
      // 
      this.btnConfigure.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.btnConfigure.AutoEllipsis = true;
      this.btnConfigure.Enabled = false;
      this.btnConfigure.Location = new Point(467, 80);
      this.btnConfigure.Name = "btnConfigure";
      this.btnConfigure.Size = new Size(81, 23);
      this.btnConfigure.TabIndex = 8;
      this.btnConfigure.Text = "&Configure";
      this.btnConfigure.UseVisualStyleBackColor = true;
      this.btnConfigure.Click += new EventHandler(this.btnConfigure_Click);
      // 
      // label1
      // 
      this.label1.BackColor = SystemColors.Control;
      this.label1.Cursor = Cursors.Default;
      this.label1.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.label1.ForeColor = SystemColors.ControlText;
      this.label1.Location = new Point(12, 114);
      this.label1.Name = "label1";
      this.label1.RightToLeft = RightToLeft.No;
      this.label1.Size = new Size(89, 17);
      this.label1.TabIndex = 16;
      this.label1.Text = "&Profile";
      // 
      // btnTest
      // 
      this.btnTest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.btnTest.Location = new Point(467, 111);
      this.btnTest.Name = "btnTest";
      this.btnTest.Size = new Size(81, 23);
      this.btnTest.TabIndex = 9;
      this.btnTest.Text = "&Test ";
      this.btnTest.UseVisualStyleBackColor = true;
      this.btnTest.Click += new EventHandler(this.btnTest_Click);
      // 
      // chkEncrypt
      // 
      this.chkEncrypt.AutoSize = true;
      this.chkEncrypt.Location = new Point(111, 140);
      this.chkEncrypt.Name = "chkEncrypt";
      this.chkEncrypt.Size = new Size(101, 17);
      this.chkEncrypt.TabIndex = 6;
      this.chkEncrypt.Text = "&RPC Encryption";
      this.chkEncrypt.UseVisualStyleBackColor = true;
      // 
      // chkNoPF
      // 
      this.chkNoPF.AutoSize = true;
      this.chkNoPF.Location = new Point(218, 140);
      this.chkNoPF.Name = "chkNoPF";
      this.chkNoPF.Size = new Size(89, 17);
      this.chkNoPF.TabIndex = 7;
      this.chkNoPF.Text = "&Ignore No PF";
      this.chkNoPF.UseVisualStyleBackColor = true;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new Point(12, 9);
      this.label2.Name = "label2";
      this.label2.Size = new Size(41, 13);
      this.label2.TabIndex = 23;
      this.label2.Text = "Identity";
      // 
      // txtUser
      // 
      this.txtUser.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtUser.Location = new Point(111, 5);
      this.txtUser.Name = "txtUser";
      this.txtUser.ReadOnly = true;
      this.txtUser.Size = new Size(302, 20);
      this.txtUser.TabIndex = 24;
      // 
      // cboProfile
      // 
      this.cboProfile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.cboProfile.FormattingEnabled = true;
      this.cboProfile.Location = new Point(111, 111);
      this.cboProfile.Name = "cboProfile";
      this.cboProfile.Size = new Size(302, 21);
      this.cboProfile.TabIndex = 5;
      this.cboProfile.SelectedIndexChanged += new EventHandler(this.cboProfile_SelectedIndexChanged);
      // 
      // btnAutoDiscover
      // 
      this.btnAutoDiscover.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.btnAutoDiscover.Location = new Point(467, 55);
      this.btnAutoDiscover.Name = "btnAutoDiscover";
      this.btnAutoDiscover.Size = new Size(81, 23);
      this.btnAutoDiscover.TabIndex = 2;
      this.btnAutoDiscover.Text = "Discover";
      this.btnAutoDiscover.UseVisualStyleBackColor = true;
      this.btnAutoDiscover.Click += new EventHandler(this.btnAutoDiscover_Click);
      // 
      // btnUse
      // 
      this.btnUse.Enabled = false;
      this.btnUse.Location = new Point(63, 110);
      this.btnUse.Name = "btnUse";
      this.btnUse.Size = new Size(42, 23);
      this.btnUse.TabIndex = 10;
      this.btnUse.Text = "&Use";
      this.btnUse.UseVisualStyleBackColor = true;
      this.btnUse.Click += new EventHandler(this.btnUse_Click);
      // 
      // btnLogonEx
      // 
      this.btnLogonEx.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.btnLogonEx.Location = new Point(419, 82);
      this.btnLogonEx.Name = "btnLogonEx";
      this.btnLogonEx.Size = new Size(42, 23);
      this.btnLogonEx.TabIndex = 25;
      this.btnLogonEx.Text = "T&ry";
      this.btnLogonEx.UseVisualStyleBackColor = true;
      this.btnLogonEx.Click += new EventHandler(this.btnLogonEx_Click);
      // 
      // txtPwd
      // 
      this.txtPwd.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtPwd.Cursor = Cursors.Default;
      this.txtPwd.Enabled = false;
      this.txtPwd.Location = new Point(111, 31);
      this.txtPwd.MaxLength = 0;
      this.txtPwd.Name = "txtPwd";
      this.txtPwd.PasswordChar = '*';
      this.txtPwd.RightToLeft = RightToLeft.No;
      this.txtPwd.Size = new Size(302, 20);
      this.txtPwd.TabIndex = 27;
      // 
      // chkPwd
      // 
      this.chkPwd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.chkPwd.AutoSize = true;
      this.chkPwd.Location = new Point(419, 33);
      this.chkPwd.Name = "chkPwd";
      this.chkPwd.Size = new Size(107, 17);
      this.chkPwd.TabIndex = 28;
      this.chkPwd.Text = "Supply Password";
      this.chkPwd.UseVisualStyleBackColor = true;
      this.chkPwd.CheckedChanged += new EventHandler(this.chkPwd_CheckedChanged);
      // 
      // label3
      // 
      this.label3.BackColor = SystemColors.Control;
      this.label3.Cursor = Cursors.Default;
      this.label3.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.label3.ForeColor = SystemColors.ControlText;
      this.label3.Location = new Point(12, 34);
      this.label3.Name = "label3";
      this.label3.RightToLeft = RightToLeft.No;
      this.label3.Size = new Size(93, 17);
      this.label3.TabIndex = 29;
      this.label3.Text = "&Password";
      // 
      // radioExchange2010
      // 
      this.radioExchange2010.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.radioExchange2010.AutoSize = true;
      this.radioExchange2010.Checked = true;
      this.radioExchange2010.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
      this.radioExchange2010.Location = new Point(419, 175);
      this.radioExchange2010.Name = "radioExchange2010";
      this.radioExchange2010.Size = new Size(133, 17);
      this.radioExchange2010.TabIndex = 30;
      this.radioExchange2010.TabStop = true;
      this.radioExchange2010.Text = "Exchange 2012 or less";
      this.radioExchange2010.UseVisualStyleBackColor = true;
      // 
      // radioExchange2013
      // 
      this.radioExchange2013.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.radioExchange2013.AutoSize = true;
      this.radioExchange2013.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
      this.radioExchange2013.Location = new Point(313, 175);
      this.radioExchange2013.Name = "radioExchange2013";
      this.radioExchange2013.Size = new Size(100, 17);
      this.radioExchange2013.TabIndex = 31;
      this.radioExchange2013.Text = "Exchange 2013";
      this.radioExchange2013.UseVisualStyleBackColor = true;
      this.radioExchange2013.CheckedChanged += new EventHandler(this.radioExchange2013_CheckedChanged);
      // 
      // radioOffice365
      // 
      this.radioOffice365.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.radioOffice365.AutoSize = true;
      this.radioOffice365.Enabled = false;
      this.radioOffice365.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
      this.radioOffice365.Location = new Point(233, 175);
      this.radioOffice365.Name = "radioOffice365";
      this.radioOffice365.Size = new Size(74, 17);
      this.radioOffice365.TabIndex = 32;
      this.radioOffice365.Text = "Office 365";
      this.radioOffice365.UseVisualStyleBackColor = true;
      // 
      // lblCAS
      // 
      this.lblCAS.AutoSize = true;
      this.lblCAS.Location = new Point(12, 201);
      this.lblCAS.Name = "lblCAS";
      this.lblCAS.Size = new Size(224, 13);
      this.lblCAS.TabIndex = 33;
      this.lblCAS.Text = "CAS (PR_PROFILE_RPC_PROXY_SERVER)";
      // 
      // txtCAS
      // 
      this.txtCAS.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.txtCAS.Enabled = false;
      this.txtCAS.Location = new Point(242, 198);
      this.txtCAS.Name = "txtCAS";
      this.txtCAS.Size = new Size(306, 20);
      this.txtCAS.TabIndex = 34;
      // 
      // chkAllowUI
      // 
      this.chkAllowUI.AutoSize = true;
      this.chkAllowUI.Location = new Point(314, 140);
      this.chkAllowUI.Name = "chkAllowUI";
      this.chkAllowUI.Size = new Size(65, 17);
      this.chkAllowUI.TabIndex = 35;
      this.chkAllowUI.Text = "Allow UI";
      this.chkAllowUI.UseVisualStyleBackColor = true;
      // 
      // ProfGen
      // 
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(560, 545);
      this.Controls.Add(this.chkAllowUI);
      this.Controls.Add(this.txtCAS);
      this.Controls.Add(this.lblCAS);
      this.Controls.Add(this.radioOffice365);
      this.Controls.Add(this.radioExchange2013);
      this.Controls.Add(this.radioExchange2010);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.chkPwd);
      this.Controls.Add(this.txtPwd);
      this.Controls.Add(this.btnLogonEx);
      this.Controls.Add(this.btnUse);
      this.Controls.Add(this.btnAutoDiscover);
      this.Controls.Add(this.cboProfile);
      this.Controls.Add(this.txtUser);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.chkEncrypt);
      this.Controls.Add(this.chkNoPF);
      this.Controls.Add(this.btnTest);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.btnConfigure);
      this.Controls.Add(this.txtResult);
      this.Controls.Add(this.txtAlias);
      this.Controls.Add(this.txtExServer);
      this.Controls.Add(this.LblEmail);
      this.Controls.Add(this.LblExServer);
      this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new Size(433, 300);
      this.Name = "ProfGen";
      this.StartPosition = FormStartPosition.CenterScreen;
      this.Text = "welvitec Profile Generator";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
