/*
 * Tests the profile window by reading its private controls and calling its private click handlers
 * through reflection, then checking the registry values, trace text and button states those
 * handlers leave. The constructor records the first missing key of the Profiles path and insists
 * that no test profile exists yet. That lets Dispose remove exactly what a test made.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

namespace zalnoLin.Tests
{
  /// <summary>
  /// Each test drives a new window through its handlers, against the stand-ins in stubs/ and the
  /// Autodiscover stand-in that the README's test command starts. That command points HKCU (HOME)
  /// and HKLM (MONO_REGISTRY_PATH) at scratch folders; the keys a test makes are deleted after it.
  /// </summary>
  public class ProfGenTests : IDisposable
  {
    private const string PROFILES = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
    /// <summary>
    /// The section named by ProfSect.EMS_UID in the agent profile, where the configured mailbox
    /// settings are written.
    /// </summary>
    private const string SECTION = @"\welvitecAgent\13dbb0c8aa05101a9bb000aa002fc45a";
    private const string AGENT_KEY = @"Software\welvitec\welvitecAgent";
    /// <summary>
    /// Expected mailbox DNs append Recipients/cn=…, and server DNs append
    /// Configuration/cn=Servers/cn=….
    /// </summary>
    private const string DN = "/o=welvitec/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)/cn=";
    /// <summary>
    /// Every profile a test may create; Dispose deletes these.
    /// </summary>
    private static readonly string[] TestProfiles = { "welvitecAgent", "Alpha", "Beta" };

    /// <summary>
    /// Stays null when the whole Profiles path already exists.
    /// </summary>
    private readonly string _firstNewKey;
    private ProfGen _form;

    public ProfGenTests()
    {
      // Without it, the agent key that Dispose deletes would be in the machine's own HKLM.
      Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")), "MONO_REGISTRY_PATH must point HKLM at a scratch folder");
      // The first key of the Profiles path that is missing now; deleting it after the test leaves
      // HKCU as it was.
      string[] parts = PROFILES.Split('\\');
      // This walks prefixes: "Software", then "Software\Microsoft", and so on. If "Windows NT" is
      // the first missing part, that prefix is recorded and the loop stops.
      for (int i = 1; i <= parts.Length && _firstNewKey == null; i++)
      {
        string path = string.Join(@"\", parts, 0, i);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
        {
          if (key == null) _firstNewKey = path;
        }
      }
      foreach (string name in TestProfiles)
      {
        // An existing profile would otherwise be deleted by Dispose.
        Assert.Null(Registry.CurrentUser.OpenSubKey(PROFILES + @"\" + name));
      }
    }

    public void Dispose()
    {
      if (_form != null) _form.Dispose();
      if (_firstNewKey != null)
      {
        // Deleting the first new key removes every key made below it. The false flag keeps a
        // missing key from throwing.
        Registry.CurrentUser.DeleteSubKeyTree(_firstNewKey, false);
      }
      else
      {
        foreach (string name in TestProfiles) Registry.CurrentUser.DeleteSubKeyTree(PROFILES + @"\" + name, false);
      }
      // Removes the agent key made by the btnUse test.
      Registry.LocalMachine.DeleteSubKeyTree(@"Software\welvitec", false);
    }

    private void Open(params string[] profiles)
    {
      // A machine where MAPI has run holds the Profiles key.
      Registry.CurrentUser.CreateSubKey(PROFILES).Close();
      // Made before the window, so the window lists them when it is built.
      foreach (string name in profiles) Registry.CurrentUser.CreateSubKey(PROFILES + @"\" + name).Close();
      _form = new ProfGen();
    }

    private T Get<T>(string field)
    {
      // GetField returns null for a renamed field, so a rename fails here with
      // NullReferenceException.
      return (T)typeof(ProfGen).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
    }

    private void Click(string handler)
    {
      typeof(ProfGen).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { _form, EventArgs.Empty });
    }

    private string Trace
    {
      get { return Get<TextBox>("txtResult").Text; }
    }

    private void Select(string profile)
    {
      ComboBox box = Get<ComboBox>("cboProfile");
      // FindStringExact ignores case, which matters because Mono gives lower-case key names. The
      // tests rely on the selection change to load the profile.
      box.SelectedIndex = box.FindStringExact(profile);
    }

    private void Configure(string email, string server)
    {
      _form.txtAlias.Text = email;
      _form.txtExServer.Text = server;
      Click("btnConfigure_Click");
    }

    private static byte[] SectionValue(string name)
    {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PROFILES + SECTION))
      {
        // Null when the value is absent. A missing section key throws instead.
        return (byte[])key.GetValue(name);
      }
    }

    [Fact]
    public void StartListsProfilesSelectsAgentAndLogs()
    {
      string log = Path.Combine(Path.GetDirectoryName(typeof(ProfGen).Assembly.Location), "welvitec Profile Generator.log");
      // Only the text appended by this run is checked.
      long before = File.Exists(log) ? new FileInfo(log).Length : 0;

      Open("Alpha", "Beta", "welvitecAgent");

      // Mono's registry gives key names in lower case, and in no set order.
      ComboBox profiles = Get<ComboBox>("cboProfile");
      string[] listed = new string[profiles.Items.Count];
      profiles.Items.CopyTo(listed, 0);
      Array.Sort(listed, StringComparer.OrdinalIgnoreCase);
      Assert.Equal(new string[] { "Alpha", "Beta", "welvitecAgent" }, listed, StringComparer.OrdinalIgnoreCase);
      Assert.Equal("welvitecAgent", profiles.Text);
      Assert.Equal(Environment.UserDomainName + @"\" + Environment.UserName, Get<TextBox>("txtUser").Text);
      using (FileStream file = File.OpenRead(log))
      {
        file.Seek(before, SeekOrigin.Begin);
        Assert.StartsWith(new string('-', 40), new StreamReader(file).ReadToEnd());
      }
    }

    [Fact]
    public void UseStoresProfileOnlyInAgentKey()
    {
      Open();

      Click("btnUse_Click");
      Assert.Contains("Error setting 'ExProfile'", Trace);
      Assert.Null(Registry.LocalMachine.OpenSubKey(AGENT_KEY));

      Registry.LocalMachine.CreateSubKey(AGENT_KEY).Close();
      Click("btnUse_Click");
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AGENT_KEY))
      {
        Assert.Equal("welvitecAgent", key.GetValue("ExProfile"));
      }
    }

    [Fact]
    public void ConfigureWritesExchangeServiceAndFlags()
    {
      Open();
      Get<CheckBox>("chkEncrypt").Checked = true;
      Get<CheckBox>("chkNoPF").Checked = true;

      Configure("ann@localhost", "EX14");
      // The value name follows ProfSect.ValueName: tag 0x660B001F gives type 001f, then id 660b.
      // It holds UTF-16 text with a trailing NUL.
      Assert.Equal(DN + "Recipients/cn=ann\0", Encoding.Unicode.GetString(SectionValue("001f660b")));
      Assert.Equal(DN + "Configuration/cn=Servers/cn=EX14\0", Encoding.Unicode.GetString(SectionValue("001f6614")));
      // Byte 1 is the second little-endian byte, so 0x40 there is bit 0x4000 of the 32-bit value
      // and 0x80 is bit 0x8000.
      Assert.Equal(0x40, SectionValue("00036606")[1] & 0x40);
      Assert.Equal(0x80, SectionValue("00036604")[1] & 0x80);
      Assert.True(Get<Button>("btnTest").Enabled);
      Assert.Null(SectionValue("000b3a03"));

      Get<RadioButton>("radioExchange2013").Checked = true;
      Get<TextBox>("txtCAS").Text = "mail.localhost";
      Configure("bob@localhost", "EX15");
      Assert.Equal(new byte[] { 1, 0 }, SectionValue("000b3a03"));

      // An unresolved name makes Configure throw, which disables Test and puts the message in the
      // trace.
      Configure("nobody@localhost", "EX15");
      Assert.False(Get<Button>("btnTest").Enabled);
      Assert.Contains("'nobody@localhost' could not be resolved", Trace);
    }

    [Fact]
    public void SelectingProfileLoadsItsSettings()
    {
      Open("Alpha");
      Get<CheckBox>("chkEncrypt").Checked = true;
      Get<CheckBox>("chkNoPF").Checked = true;
      Configure("ann@localhost", "EX14");

      Select("Alpha");
      // Alpha exists but has no configured Exchange section.
      Assert.Contains("'alpha' is not a valid Exchange profile", Trace, StringComparison.OrdinalIgnoreCase);
      Assert.Equal("", _form.txtExServer.Text);
      Assert.False(Get<Button>("btnTest").Enabled);
      // LoadProfileProps enables Configure, then EnableInput follows the emptied boxes: the
      // directory lookup that fills them on Windows cannot run under Mono.
      Assert.False(Get<Button>("btnConfigure").Enabled);

      // Cleared first, so the asserts below show that the values came from the agent profile.
      Get<CheckBox>("chkEncrypt").Checked = false;
      Get<CheckBox>("chkNoPF").Checked = false;
      Select("welvitecAgent");
      Assert.Equal("EX14", _form.txtExServer.Text);
      Assert.True(_form.txtExServer.Font.Underline);
      Assert.True(Get<CheckBox>("chkEncrypt").Checked);
      Assert.True(Get<CheckBox>("chkNoPF").Checked);
      Assert.True(Get<Button>("btnTest").Enabled);
    }

    [Fact]
    public void TestLogsOnToConfiguredProfileOnly()
    {
      Open("Alpha");
      Configure("ann@localhost", "EX14");

      Click("btnTest_Click");
      Assert.Contains("+++ Logon success", Trace);
      Assert.True(Get<Button>("btnUse").Enabled);

      Select("Alpha");
      Click("btnTest_Click");
      // Alpha's section names no mailbox, so Logon throws.
      Assert.Contains("xxx Logon failed for 'alpha'", Trace, StringComparison.OrdinalIgnoreCase);
      Assert.False(Get<Button>("btnUse").Enabled);
    }

    [Fact]
    public void TryLogsOnToTypedMailbox()
    {
      Open();

      _form.txtAlias.Text = "ann@localhost";
      _form.txtExServer.Text = "EX14";
      Click("btnLogonEx_Click");
      Assert.Contains("+++ Logon success", Trace);

      _form.txtAlias.Text = "adele@welvitec.onmicrosoft.com";
      _form.txtExServer.Text = "outlook.office365.com";
      // A wrong password must be refused, and the trace names the server and address.
      _form.txtPwd.Text = "wrong";
      Click("btnLogonEx_Click");
      Assert.Contains("xxx LogonExchangeMailbox failed for outlook.office365.com\\adele@welvitec.onmicrosoft.com", Trace);
    }

    [Fact]
    public void DiscoverFillsServerSettings()
    {
      Open();

      _form.txtAlias.Text = "ann@localhost";
      // Needs the local Autodiscover service that the test command starts.
      Click("btnAutoDiscover_Click");
      Assert.Equal("EX14", _form.txtExServer.Text);
      Assert.True(Get<CheckBox>("chkEncrypt").Checked && Get<CheckBox>("chkNoPF").Checked);
      Assert.True(_form.txtAlias.Font.Underline && _form.txtExServer.Font.Underline);

      _form.txtAlias.Text = "bob@localhost";
      Get<CheckBox>("chkPwd").Checked = true;
      _form.txtPwd.Text = "Bob-2013";
      Click("btnAutoDiscover_Click");
      Assert.Equal("EX15", _form.txtExServer.Text);
      Assert.True(Get<RadioButton>("radioExchange2013").Checked);
      Assert.Equal("mail.localhost", Get<TextBox>("txtCAS").Text);

      // A different address ends up at the same server.
      _form.txtAlias.Text = "ann.smith@localhost";
      Click("btnAutoDiscover_Click");
      Assert.Equal("EX14", _form.txtExServer.Text);

      _form.txtAlias.Text = "nobody@localhost";
      Click("btnAutoDiscover_Click");
      // The text comes from the reply's Error element, and the server box is emptied.
      Assert.Contains("The email address can't be found.", Trace);
      Assert.Equal("", _form.txtExServer.Text);
    }
  }
}
