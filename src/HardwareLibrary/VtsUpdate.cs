/*
 * Reports this installation's version details to a remote tracking service, and records in a
 * per-version text file when that last happened. buildXml builds the report in the shared static
 * _doc through addChild. updateVts sends the report at once, while prepareVtsFiles queues it in
 * VtsList and sendAllVts later sends the queue through sendVts. A successful send, or a queueing,
 * rewrites the date file, and needsVtsUpdate reads it back at most once per CHECK_AFTER_MINUTES to
 * decide whether a report is still due today. RegisterComputer and GetMt30Image are separate JSON
 * calls to a reporting endpoint; RegisterComputer caches the returned computer ID on disk per
 * location.
 */
using System;
using System.Xml;
using System.IO;
using CipDevice.Interface;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text.RegularExpressions;
using Messaging;
using Messaging.Messages;
namespace HardwareLibrary;

public class VtsUpdate
{
    /// <summary>
    /// Scratch state for needsVtsUpdate only: the parsed date, the raw line read from the date
    /// file, and the time elapsed since the last check.
    /// </summary>
    private static DateTime _date;
    private static string _dateText;
    private static TimeSpan _ts;
    /// <summary>
    /// Starts one day back, so 1440 elapsed minutes exceed the 360-minute throttle and the first
    /// needsVtsUpdate call after load always reaches the file check.
    /// </summary>
    private static DateTime _lastChecked = DateTime.Now.AddDays(-1);
    public static int CHECK_AFTER_MINUTES = 360;
    /// <summary>
    /// Pending report XML strings queued by prepareVtsFiles; sendVts removes an entry only after
    /// the server accepts it, so failed reports stay queued.
    /// </summary>
    private static readonly System.Collections.ArrayList VtsList = [];
    private static XmlDocument _doc;

    /// <summary>
    /// Used only by sendVts; RegisterComputer declares a local of the same name that hides this
    /// constant.
    /// </summary>
    private const string url = @"https://vts.example/vts_process_version.cgi";

    /// <summary>
    /// Depends on _doc having been created by buildXml first. An empty or null value gives an
    /// element with no text, which buildXml uses for container nodes such as server and license.
    /// </summary>
    private static XmlElement addChild(XmlElement parent, string child, string value)
    {
        var element = _doc.CreateElement(child);

        if (!string.IsNullOrEmpty(value))
            element.InnerText = value;

        _ = parent.AppendChild(element);
        return element;
    }

    /// <summary>
    /// Takes the physical address of the first interface that is up and keeps its last five
    /// characters, e.g. "00155D3A4B2C" gives "A4B2C". With no interface up the result is empty, and
    /// on an exception the exception's message is returned in place of an address.
    /// </summary>
    private static string getMacAddress()
    {
        var macSuffix = "";
        try
        {
            var _mac = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                        where nic.OperationalStatus == OperationalStatus.Up
                        select nic.GetPhysicalAddress().ToString()).FirstOrDefault();

            macSuffix += _mac;

            var length = macSuffix.Length;
            if (length > 5)
                macSuffix = macSuffix.Substring(length - 5);
        }
        catch (Exception ex) { macSuffix = ex.Message; }

        return macSuffix;
    }

    /// <summary>
    /// The first alternative replaces trailing dots, together with any invalid characters just
    /// before them. The second replaces each run of invalid characters, so "5.1/2." becomes
    /// "5.1_2_". If the regex fails, the name is returned unchanged.
    /// </summary>
    private static string validateFileName(string name)
    {
        try
        {
            var invalidFileNameChars = new string(Path.GetInvalidFileNameChars());
            var invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", Regex.Escape(invalidFileNameChars));
            return Regex.Replace(name, invalidRegStr, "_");
        }
        catch
        {
            return name;
        }
    }

    /// <summary>
    /// Produces Document with command=track and a server node holding serveruid, updateflagstatus,
    /// macaddress, version, computername and a license/eiversions/software branch. Any failure is
    /// logged, then rethrown with a "Build Xml: " prefix for the caller's catch.
    /// </summary>
    private static string buildXml(IEasyIntegrator ei)
    {
        try
        {
            _doc = new XmlDocument();

            var parent = _doc.CreateElement("Document");
            _ = _doc.AppendChild(parent);

            _ = addChild(parent, "command", "track");
            var server = addChild(parent, "server", "");
            var guid = Hatzfana.iHatzfen(ei.CommunicationFields.UserName);
            // Caps the suffix at 16 characters, so serveruid is the machine name plus at most 16
            // more.
            if (guid.Length > 16)
                guid = guid.Substring(0, 16);
            _ = addChild(server, "serveruid", Environment.MachineName + guid);
            _ = addChild(server, "updateflagstatus", "false");
            var mac = getMacAddress();
            _ = addChild(server, "macaddress", mac);
            var ver = EIVersion.GetVersion(false);
            _ = addChild(server, "version", ver);
            _ = addChild(server, "computername", Environment.MachineName);
            var license = addChild(server, "license", "");
            var eiversions = addChild(license, "eiversions", "");
            var software = addChild(eiversions, "software", "");
            _ = addChild(software, "name", "DLL");
            _ = addChild(software, "version", ver);
            _ = addChild(software, "mode", EIVersion.runningMode() + ei.TransFields.devices);

            return _doc.OuterXml;
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.buildXml : {e.Message}"
            });
            throw new Exception("Build Xml: " + e);
        }
    }

    /// <summary>
    /// UserPath is concatenated with no separator, so it must already end in one. If building the
    /// name throws, the fallback DefaultPath + "VtsUpdate.txt" is used, and both the reader and the
    /// writer then share that file.
    /// </summary>
    private static string getVersionFileName(IEasyIntegrator ei)
    {
        try
        {
            var ver = EIVersion.GetVersion(false);
            return ei.ConfigFields.UserPath + validateFileName(ver) + ".txt";
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.getVersionFileName : {e.Message}"
            });
            return StaticMethods.DefaultPath + "VtsUpdate.txt";
        }
    }

    /// <summary>
    /// Success means the reply parses and has a Document element but no errormsg. On success the
    /// date file is stamped and the entry is dropped from VtsList. An errormsg becomes an exception
    /// carrying its Result attribute. Every exception is logged and rethrown with a "Send VTS: "
    /// prefix.
    /// </summary>
    private static void sendVts(string vtsstring, IEasyIntegrator ei)
    {
        try
        {
            ei.Log.log("Begin Sending Vts " + vtsstring);
            var request = new CipWebRequest(url, 0);
            string result = null;
            if (request.getRequest(ref result, vtsstring))
            {
                XmlDocument rdoc = new();
                rdoc.InnerXml = result;
                var response = StaticMethods.GetElement(rdoc.DocumentElement, "Document");
                var xmlError = StaticMethods.GetElement(response, "errormsg", false);
                if (response != null && xmlError == null)
                {
                    _ = updateFile(ei);
                    VtsList.Remove(vtsstring);
                    // Returning here skips the "Finished" log line, which is reached only when the
                    // request returns false or the reply has neither success nor errormsg.
                    return;
                }

                if (xmlError != null)
                    throw new Exception(xmlError.GetAttribute("Result"));
            }

            ei.Log.log("Finished Sending " + vtsstring);
        }
        catch (Exception e) { ei.Log.log("Error Sending Vts " + e.Message); throw new Exception("Send VTS: " + e.Message); }
    }

    /// <summary>
    /// Sends each queued entry in turn, and a throw from sendVts stops the loop and reaches the
    /// caller.
    /// </summary>
    public static void sendAllVts(IEasyIntegrator ei)
    {
        if (VtsList == null || VtsList.Count == 0)
        {
            ei.Log.log("No Vts List to Send");
            return;
        }

        ei.Log.log("Send All Vts");
        // Iterates over a copy because sendVts removes sent entries from VtsList while the loop
        // runs.
        foreach (string item in VtsList.ToArray())
        {
            sendVts(item, ei);
        }
    }

    /// <summary>
    /// Skipped for a local server. The date file is stamped when the report is queued, before any
    /// send, so needsVtsUpdate treats that day as done even if the queue has not been sent.
    /// </summary>
    public static void prepareVtsFiles(IEasyIntegrator ei)
    {
        var error = "";
        try
        {
            if (ei.ConfigFields.isLocalServer())
                return;

            var vtsstring = buildXml(ei);
            VtsList.Add(vtsstring);
            _ = updateFile(ei);
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.prepareVtsFiles : {e.Message}"
            });
            error = e.Message;
        }

        if (!string.IsNullOrWhiteSpace(error))
            ei.Log.log("Update VTS Error: " + error);
    }

    /// <summary>
    /// Builds the report and sends it directly, bypassing VtsList. Errors are logged here and not
    /// rethrown, unlike sendAllVts.
    /// </summary>
    public static void updateVts(IEasyIntegrator ei)
    {
        var error = "";
        try
        {
            if (ei.ConfigFields.isLocalServer())
                return;

            var vtsstring = buildXml(ei);
            sendVts(vtsstring, ei);
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.updateVts : {e.Message}"
            });
            error = e.Message;
        }

        if (!string.IsNullOrWhiteSpace(error))
            ei.Log.log("Update VTS Error: " + error);
    }


    /// <summary>
    /// Overwrites the version file with one line holding the current time in the current culture's
    /// format, which needsVtsUpdate later parses. Returns false after logging if the write fails.
    /// </summary>
    private static bool updateFile(IEasyIntegrator ei)
    {
        try
        {
            var vfn = getVersionFileName(ei);
            using (var writer = new StreamWriter(vfn))
            {
                writer.WriteLine(DateTime.Now.ToString());
                writer.Close();
            }

            ei.Log.log("Update VTS " + DateTime.Now + " in " + vfn);
            return true;
        }
        catch (Exception ex) { MessageBus.Send(new LogMessage { Text = $"Exception in VtsUpdate.updateFile : {ex.Message}" }); return false; }
    }

    /// <summary>
    /// Returns false while fewer than CHECK_AFTER_MINUTES have passed since the last check.
    /// Otherwise it records the check time and compares the stored date's day of year with today's.
    /// A missing, unreadable or unparsable file returns true.
    /// </summary>
    public static bool needsVtsUpdate(IEasyIntegrator ei)
    {
        try
        {
            _ts = DateTime.Now - _lastChecked;
            if (_ts.TotalMinutes < CHECK_AFTER_MINUTES)
                return false;

            // Set before the file is read, so a failed read still throttles the next call for the
            // full interval.
            _lastChecked = DateTime.Now;

            var vfn = getVersionFileName(ei);
            using (var reader = new StreamReader(vfn))
            {
                _dateText = reader.ReadLine();
                reader.Close();
            }

            _date = DateTime.Parse(_dateText);
            return _date.DayOfYear != DateTime.Now.DayOfYear;
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.needsVtsUpdate : {e.Message}"
            });
            return true;
        }
    }

    /// <summary>
    /// A cached Computer.txt under the common application data folder, per locationId,
    /// short-circuits the network call and returns a Computer with only LocationId and ComputerId
    /// set. If that read fails, the method falls through to registration.
    /// </summary>
    public static Computer RegisterComputer(string locationId, eReportingEndpoint ReportingEndpoint)
    {
        // Look for local Computer ID from file before asking VTS for it
        var apiKey = StaticMethods.getVTSApiKey(ReportingEndpoint);
        var computerPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\PaymentProcessingPartners\Updater\" + locationId;
        var computerFile = computerPath + @"\Computer.txt";
        if (Directory.Exists(computerPath) && File.Exists(computerFile))
        {
            try
            {
                // Read text in from file
                var text = File.ReadAllText(computerFile);

                return new Computer {
                    LocationId = locationId,
                    ComputerId = text.Trim()
                };
            }
            catch (Exception ex)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = $"Error reading Computer ID from file: {ex}"
                });
            }
        }

        var jsonSerialiser = new System.Web.Script.Serialization.JavaScriptSerializer();
        var json = jsonSerialiser.Serialize(new Computer {
            LocationId = locationId,
            ComputerName = Environment.MachineName
        });

        // This sets a process-wide setting, so it changes the protocol for every later request
        // made through ServicePointManager, not just this one.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        var url = StaticMethods.getVTSUrl(ReportingEndpoint) + "/vts/Computer";
        var httpWebRequest = (System.Net.HttpWebRequest) System.Net.HttpWebRequest.Create(url);
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.Method = "POST";
        httpWebRequest.Headers.Add("x-apikey", apiKey);

        Computer resp;
        try
        {
            using var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

            streamWriter.Write(json);
            streamWriter.Flush();
            streamWriter.Close();

            var httpResponse = (System.Net.HttpWebResponse) httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                resp = jsonSerialiser.Deserialize<Computer>(streamReader.ReadToEnd());
            }
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.RegisterComputer - {e}"
            });
            // A failed request or deserialization returns null and writes no cache file, so the
            // next call tries registration again.
            return null;
        }

        // Make sure the path exists
        if (!Directory.Exists(computerPath))
            Directory.CreateDirectory(computerPath);

        // Write the Computer ID to the file
        try
        {
            // A failed write is only logged; the fetched Computer is still returned, and the next
            // call repeats the request.
            File.WriteAllText(computerFile, resp.ComputerId);
        }
        catch (Exception ex)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Error writing Computer ID to file: {ex}"
            });
        }

        return resp;
    }

    /// <summary>
    /// Fetches device settings for the location and device type and decodes the base64 Image field
    /// into a Bitmap. A request failure, a null response or an empty Image returns null.
    /// </summary>
    public static System.Drawing.Image GetMt30Image(string locationId, string deviceType, eReportingEndpoint ReportingEndpoint)
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

        // Setup API key and calling URL
        var apiKey = StaticMethods.getVTSApiKey(ReportingEndpoint);
        var vtsUrl = StaticMethods.getVTSUrl(ReportingEndpoint) + "/vts/DeviceSettings/";
        var httpWebRequest = (System.Net.HttpWebRequest) System.Net.HttpWebRequest.Create(vtsUrl + locationId + "/" + deviceType);
        httpWebRequest.Method = "GET";
        httpWebRequest.Headers.Add("x-apikey", apiKey);

        // Call the API method and get the response, or just return null if any exception
        DeviceSettingsResponse resp = null;
        try
        {
            var httpResponse = (System.Net.HttpWebResponse) httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                var jsonSerialiser = new System.Web.Script.Serialization.JavaScriptSerializer();
                resp = jsonSerialiser.Deserialize<DeviceSettingsResponse>(streamReader.ReadToEnd());
            }
        }
        catch (Exception e)
        {
            MessageBus.Send(new LogMessage
            {
                Text = $"Exception in VtsUpdate.GetMt30Image - {e.Message}"
            });
            return null;
        }

        // If response was null or didn't give an image, just return null
        if (resp == null || string.IsNullOrEmpty(resp.Image))
            return null;

        // Convert the base64 (string) to a valid image and return it
        var ic = new System.Drawing.ImageConverter();
        // This decode runs outside the try block, so a malformed base64 string or image data
        // reaches the caller as an exception.
        return (System.Drawing.Bitmap)ic.ConvertFrom(Convert.FromBase64String(resp.Image));
    }
}

/// <summary>
/// Used with the VTS API method "DeviceSettings/{locationId}/{deviceType}"
/// </summary>
public class DeviceSettingsResponse
{
    /// <summary>
    /// Base64-encoded image bytes, decoded by GetMt30Image.
    /// </summary>
    public string Image { get; set; }
}

/// <summary>
/// Serialized by JavaScriptSerializer as the registration request body with only LocationId and
/// ComputerName filled in. The reply is deserialized into it by property name, and RegisterComputer
/// reads ComputerId from it.
/// </summary>
public class Computer
{
    public int ComputerKey { get; set; }
    public string ComputerId { get; set; }
    public string ComputerName { get; set; }
    public int LocationKey { get; set; }
    public string LocationId { get; set; }
    public string LocationName { get; set; }
    public int CompanyId { get; set; }
    public string CompanyName { get; set; }
    public bool Frozen { get; set; }
    public int GroupId { get; set; }
    public string GroupName { get; set; }
    public int ForceQuarantineTypeId { get; set; }
    public int DeveloperId { get; set; }
    public string DeveloperName { get; set; }
    public int NoteId { get; set; }
    public string Note { get; set; }
    public Lasttransactionlog LastTransactionLog { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime UpdatedOn { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
}

/// <summary>
/// Nested in Computer.LastTransactionLog and filled only when the JSON reply includes it.
/// </summary>
public class Lasttransactionlog
{
    public int TransactionLogId { get; set; }
    public DateTime CreatedOn { get; set; }
    public string IpAddress { get; set; }
    public string ComputerId { get; set; }
    public int ComputerKey { get; set; }
    public string OSFullName { get; set; }
    public string OSVersion { get; set; }
    public string OSPlatform { get; set; }
    public string Name { get; set; }
    public string TotalPhysicalMemory { get; set; }
    public string AvailablePhysicalMemory { get; set; }
    public string ServicePack { get; set; }
    public bool AutoupdateDisabled { get; set; }
    public string MerchantName { get; set; }
    public string MerchantAddress { get; set; }
    public string MerchantCity { get; set; }
    public string MerchantState { get; set; }
    public string MerchantZip { get; set; }
}

public class DeviceSettings
{
    public string locationId { get; set; }
}
