/*
 * Finds a mailbox's server settings from its address by posting one XML request to candidate URLs
 * in turn and deserializing the first reply that parses. A reply whose account action is a
 * redirect starts the search again, either for a new address at that address's own URLs or for the
 * same address at the one URL given. Every hop takes one from the maxHops counter, which is passed
 * by reference through the recursive calls so that all of them share it. A post that fails in any
 * way yields null, which moves the loop on to the next URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;

namespace zalnoLin
{
  /// <summary>
  /// Exchange Autodiscover over its plain-XML Outlook protocol: finds a mailbox's server settings
  /// from its email address. Each attempt and each failure goes to the form's trace.
  /// </summary>
  public class Autodiscover
  {
    private const string RESPONSE_NS = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
    private const string OUTLOOK_RESPONSE_NS = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
    /// <summary>
    /// The {0} slot takes the escaped address. The acceptable schema is the 2006a namespace, which
    /// is the one OutlookData is bound to.
    /// </summary>
    private const string REQUEST =
      "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
      "<Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006\">" +
      "<Request><EMailAddress>{0}</EMailAddress><AcceptableResponseSchema>" + OUTLOOK_RESPONSE_NS + "</AcceptableResponseSchema></Request>" +
      "</Autodiscover>";

    /// <summary>
    /// Used only for WriteTrace.
    /// </summary>
    private readonly ProfGen _form;

    public Autodiscover(ProfGen form)
    {
      _form = form;
    }

    /// <summary>
    /// Posts the request to https://DOMAIN/ and then to https://autodiscover.DOMAIN/, following
    /// redirections while maxHops lasts. Returns the first response read, settings or error, or
    /// null when no endpoint answers.
    /// </summary>
    public AutodiscoverResponseXml Discover(string emailAddress, NetworkCredential credentials, ref int maxHops, bool allowSelfSignedCerts)
    {
      const string URL = "https://{0}/autodiscover/autodiscover.xml";
      // Everything after the first '@' is the domain, so name@domain gives domain. With no '@',
      // IndexOf returns -1 and the whole string is used.
      string domain = emailAddress.Substring(emailAddress.IndexOf('@') + 1);

      return Discover(emailAddress, new string[] { string.Format(URL, domain), string.Format(URL, "autodiscover." + domain) },
                      credentials, ref maxHops, allowSelfSignedCerts);
    }

    private AutodiscoverResponseXml Discover(string emailAddress, string[] urls, NetworkCredential credentials, ref int maxHops, bool allowSelfSignedCerts)
    {
      // Order matters: the first URL that yields a parsed reply wins, even when that reply is an
      // error.
      foreach (string url in urls)
      {
        AutodiscoverResponseXml response = Post(url, emailAddress, credentials, allowSelfSignedCerts);
        // Null means the post threw (network, TLS, HTTP status or XML), so the next URL is tried.
        if (response == null) continue;

        AccountXml account = response.OutlookData == null ? null : response.OutlookData.Account;
        // Error replies have no OutlookData and are returned as they are. Only the two redirect
        // actions go on.
        if (account == null || (account.Action != "redirectAddr" && account.Action != "redirectUrl")) return response;

        // The check comes before the decrement. Starting from 2, the first redirect leaves 1 and
        // the second leaves 0, and a third returns null.
        if (maxHops <= 0)
        {
          _form.WriteTrace(string.Format("Autodiscover for {0}: too many redirections", emailAddress));
          return null;
        }
        // The caller sees the decrement through ref, so nested redirects draw on one budget.
        maxHops--;

        if (account.Action == "redirectAddr")
        {
          _form.WriteTrace(string.Format("Autodiscover redirected {0} to the address {1}", emailAddress, account.RedirectAddr));
          return Discover(account.RedirectAddr, credentials, ref maxHops, allowSelfSignedCerts);
        }
        _form.WriteTrace(string.Format("Autodiscover redirected {0} to {1}", emailAddress, account.RedirectUrl));
        // The loop's remaining URLs are not tried after a redirect, whatever the redirected
        // attempt returns.
        return Discover(emailAddress, new string[] { account.RedirectUrl }, credentials, ref maxHops, allowSelfSignedCerts);
      }

      return null;
    }

    private AutodiscoverResponseXml Post(string url, string emailAddress, NetworkCredential credentials, bool allowSelfSignedCerts)
    {
      _form.WriteTrace(string.Format("Autodiscover request to {0} for {1}", url, emailAddress));

      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        request.ContentType = "text/xml; charset=utf-8";
        if (credentials != null) request.Credentials = credentials;
        // A self-signed certificate fails only its chain, and is its own issuer.
        request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
          // Clean validation passes. Otherwise the flags must be exactly chain errors, so chain
          // errors together with a name mismatch form a different value and are refused.
          return errors == SslPolicyErrors.None ||
                 (allowSelfSignedCerts && errors == SslPolicyErrors.RemoteCertificateChainErrors && cert.Subject == cert.Issuer);
        };

        // Escaping keeps <, & and quotes in the address from breaking the request XML.
        byte[] body = Encoding.UTF8.GetBytes(string.Format(REQUEST, SecurityElement.Escape(emailAddress)));
        using (Stream stream = request.GetRequestStream())
        {
          stream.Write(body, 0, body.Length);
        }

        using (WebResponse response = request.GetResponse())
        {
          using (Stream stream = response.GetResponseStream())
          {
            // A root other than Autodiscover in RESPONSE_NS makes Deserialize throw, and the catch
            // below handles it.
            return (AutodiscoverResponseXml)new XmlSerializer(typeof(AutodiscoverResponseXml)).Deserialize(stream);
          }
        }
      }
      catch (Exception exptn)
      {
        // All exceptions end here, including non-success HTTP statuses, which GetResponse raises
        // as WebException.
        _form.WriteTrace(string.Format("Autodiscover request to {0} failed: {1}", url, exptn.Message));
      }

      return null;
    }

    /// <summary>
    /// The response: an error in the Autodiscover namespace, or the Outlook settings in the 2006a
    /// namespace.
    /// </summary>
    [XmlRoot("Autodiscover", Namespace = RESPONSE_NS)]
    public class AutodiscoverResponseXml
    {
      /// <summary>
      /// Both fields bind the element name Response. Its namespace decides which one is filled, and
      /// the other stays null.
      /// </summary>
      [XmlElement("Response", Namespace = RESPONSE_NS)]
      public ErrorResponseXml ErrorResponse;

      [XmlElement("Response", Namespace = OUTLOOK_RESPONSE_NS)]
      public OutlookDataXml OutlookData;
    }

    [XmlType(Namespace = RESPONSE_NS)]
    public class ErrorResponseXml
    {
      public ErrorXml Error;
    }

    [XmlType(Namespace = RESPONSE_NS)]
    public class ErrorXml
    {
      public string Message;
    }

    [XmlType(Namespace = OUTLOOK_RESPONSE_NS)]
    public class OutlookDataXml
    {
      public AccountXml Account;
    }

    [XmlType(Namespace = OUTLOOK_RESPONSE_NS)]
    public class AccountXml
    {
      /// <summary>
      /// Only "redirectAddr" and "redirectUrl" are acted on. Any other value is returned to the
      /// caller.
      /// </summary>
      public string Action;
      public string RedirectAddr;
      public string RedirectUrl;

      /// <summary>
      /// Repeated Protocol elements sit directly under Account with no wrapper. The initializer
      /// leaves an empty list when there are none.
      /// </summary>
      [XmlElement("Protocol")]
      public List<ProtocolXml> Protocol = new List<ProtocolXml>();
    }

    [XmlType(Namespace = OUTLOOK_RESPONSE_NS)]
    public class ProtocolXml
    {
      public string Type;
      public string Server;
      public string ServerDN;
      public string ServerVersion;
    }
  }
}
