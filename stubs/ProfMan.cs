// Stand-in for the ProfMan library (MAPI profile administration), for machines without Outlook's
// MAPI. Profiles live where MAPI keeps them, under HKCU; the MSEMS service resolves its mailbox
// against the organisation of organisation.txt. Not the real library; see README.md.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32;

using MapiStandIn;

namespace ProfMan
{
  public enum ServiceConfigureUIEnum
  {
    ServiceConfigureUIEnumNone = 0,
    ServiceConfigureUIEnumModal = 1
  }

  public static class ProfManLoader
  {
    public static Profiles new_Profiles()
    {
      return new Profiles();
    }

    public static PropertyBag new_PropertyBag()
    {
      return new PropertyBag();
    }
  }

  public class Profiles : ComObject
  {
    internal const string KEY = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";

    static Profiles()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    /// <summary>
    /// The named profile, or null when there is no such profile.
    /// </summary>
    public Profile this[string name]
    {
      get
      {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY + @"\" + name))
        {
          return key == null ? null : new Profile(KEY + @"\" + name);
        }
      }
    }

    public Profile Add(string name, bool showDialog, bool makeDefault, int parentWindow)
    {
      Registry.CurrentUser.CreateSubKey(KEY + @"\" + name).Close();
      return new Profile(KEY + @"\" + name);
    }
  }

  public class Profile : ComObject
  {
    private readonly string _path;

    static Profile()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    internal Profile(string path)
    {
      _path = path;
    }

    public Services Services
    {
      get { return new Services(_path); }
    }
  }

  /// <summary>
  /// A profile's services: each is a section (subkey) of the profile that holds PR_SERVICE_NAME,
  /// counted from 1 in the order of the sections' names.
  /// </summary>
  public class Services : ComObject
  {
    private readonly string _path;

    static Services()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    internal Services(string path)
    {
      _path = path;
    }

    private List<string> Sections()
    {
      List<string> sections = new List<string>();
      using (RegistryKey profile = Registry.CurrentUser.OpenSubKey(_path))
      {
        foreach (string name in profile.GetSubKeyNames())
        {
          if (new ProfSect(_path + @"\" + name)[ProfSect.PR_SERVICE_NAME] != null) sections.Add(_path + @"\" + name);
        }
      }
      sections.Sort(StringComparer.Ordinal);
      return sections;
    }

    public int Count
    {
      get { return Sections().Count; }
    }

    public Service this[int index]
    {
      get { return new Service(Sections()[index - 1]); }
    }

    /// <summary>
    /// MSEMS keeps its settings in the section that Exchange's store provider reads; any other
    /// service gets a new section.
    /// </summary>
    public Service Add(string serviceName, string displayName, bool showDialog, int parentWindow)
    {
      string uid = serviceName.Equals("MSEMS") ? ProfSect.EMS_UID : Guid.NewGuid().ToString("N");
      ProfSect section = new ProfSect(_path + @"\" + uid);
      section.Write(ProfSect.PR_SERVICE_NAME, serviceName);
      return new Service(section.Path);
    }

    /// <summary>
    /// Removes the service's section, and its settings with it.
    /// </summary>
    public void Delete(int index)
    {
      Registry.CurrentUser.DeleteSubKeyTree(Sections()[index - 1]);
    }
  }

  public class Service : ComObject
  {
    private const int MAPI_STORE_PROVIDER = 33;
    private readonly string _path;

    static Service()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    internal Service(string path)
    {
      _path = path;
    }

    public string ServiceName
    {
      get { return Convert.ToString(new ProfSect(_path)[ProfSect.PR_SERVICE_NAME]); }
    }

    public Providers Providers
    {
      get
      {
        Providers providers = new Providers();
        if (ServiceName.Equals("MSEMS")) providers.Add(new Provider(MAPI_STORE_PROVIDER, new ProfSect(_path)));
        return providers;
      }
    }

    /// <summary>
    /// Writes the bag into the service's section. MSEMS then resolves the mailbox as Exchange
    /// would and writes its DN and its home server's DN, or throws saying what was not resolved.
    /// No dialog is shown, whatever ui asks.
    /// </summary>
    public void Configure(ServiceConfigureUIEnum ui, int parentWindow, PropertyBag properties)
    {
      ProfSect section = new ProfSect(_path);
      properties.WriteTo(section);
      if (!ServiceName.Equals("MSEMS")) return;

      Mailbox mailbox = Organisation.Resolve(Convert.ToString(section[ProfSect.PR_PROFILE_UNRESOLVED_NAME]),
                                             Convert.ToString(section[ProfSect.PR_PROFILE_UNRESOLVED_SERVER]));
      object proxy = section[ProfSect.PR_PROFILE_RPC_PROXY_SERVER];
      if (mailbox.MajorVersion >= 15 && !Com.Same(mailbox.ProxyHost, proxy))
      {
        throw new COMException(string.Format("The mailbox '{0}' is reached only through its RPC proxy, not through '{1}'",
                                             mailbox.Address, proxy), Com.MAPI_E_NETWORK_ERROR);
      }

      section.Write(ProfSect.PR_PROFILE_MAILBOX, mailbox.MailboxDN);
      section.Write(ProfSect.PR_PROFILE_SERVER_DN, mailbox.ServerDN);
    }
  }

  public class Providers
  {
    private readonly List<Provider> _providers = new List<Provider>();

    internal void Add(Provider provider)
    {
      _providers.Add(provider);
    }

    public int Count
    {
      get { return _providers.Count; }
    }

    public Provider this[int index]
    {
      get { return _providers[index - 1]; }
    }
  }

  public class Provider : ComObject
  {
    private readonly int _resourceType;
    private readonly ProfSect _profSect;

    static Provider()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    internal Provider(int resourceType, ProfSect profSect)
    {
      _resourceType = resourceType;
      _profSect = profSect;
    }

    public int ResourceType
    {
      get { return _resourceType; }
    }

    public ProfSect ProfSect
    {
      get { return _profSect; }
    }
  }

  public class PropertyBag : ComObject
  {
    private readonly List<KeyValuePair<int, object>> _properties = new List<KeyValuePair<int, object>>();

    static PropertyBag()
    {
      ExtensibleClassFactory.RegisterObjectCreationCallback(Com.Create);
    }

    public void Add(int tag, object value)
    {
      _properties.Add(new KeyValuePair<int, object>(tag, value));
    }

    internal void WriteTo(ProfSect section)
    {
      foreach (KeyValuePair<int, object> property in _properties) section.Write(property.Key, property.Value);
    }
  }

  /// <summary>
  /// A profile section: one REG_BINARY value a property, named by its tag as 8 hex digits, type
  /// first. A 32-bit value is 4 bytes little-endian, an 8-bit string its bytes and a NUL, a
  /// Unicode string UTF-16LE and a NUL; other types are kept as they come.
  /// </summary>
  public class ProfSect
  {
    internal const string EMS_UID = "13dbb0c8aa05101a9bb000aa002fc45a";
    internal const int PR_SERVICE_NAME = 0x3D09001E;
    internal const int PR_PROFILE_UNRESOLVED_NAME = 0x6607001E;
    internal const int PR_PROFILE_UNRESOLVED_SERVER = 0x6608001E;
    internal const int PR_PROFILE_MAILBOX = 0x660B001F;
    internal const int PR_PROFILE_SERVER_DN = 0x6614001F;
    internal const int PR_PROFILE_RPC_PROXY_SERVER = 0x6622001E;
    private const int PT_LONG = 0x0003;
    private const int PT_STRING8 = 0x001E;
    private const int PT_UNICODE = 0x001F;

    internal ProfSect(string path)
    {
      Path = path;
    }

    internal string Path { get; private set; }

    private static string ValueName(int tag)
    {
      return string.Format("{0:x4}{1:x4}", tag & 0xFFFF, (tag >> 16) & 0xFFFF);
    }

    /// <summary>
    /// The property's value, or null when the section does not hold it.
    /// </summary>
    public object this[int tag]
    {
      get
      {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Path))
        {
          byte[] bytes = key == null ? null : key.GetValue(ValueName(tag)) as byte[];
          if (bytes == null) return null;
          switch (tag & 0xFFFF)
          {
            case PT_LONG: return BitConverter.ToInt32(bytes, 0);
            case PT_STRING8: return Encoding.Default.GetString(bytes, 0, bytes.Length - 1);
            case PT_UNICODE: return Encoding.Unicode.GetString(bytes, 0, bytes.Length - 2);
            default: return bytes;
          }
        }
      }
    }

    internal void Write(int tag, object value)
    {
      byte[] bytes;
      switch (tag & 0xFFFF)
      {
        case PT_LONG: bytes = BitConverter.GetBytes(Convert.ToInt32(value)); break;
        case PT_STRING8: bytes = Encoding.Default.GetBytes(value + "\0"); break;
        case PT_UNICODE: bytes = Encoding.Unicode.GetBytes(value + "\0"); break;
        default: bytes = (byte[])value; break;
      }
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path))
      {
        key.SetValue(ValueName(tag), bytes, RegistryValueKind.Binary);
      }
    }
  }
}
