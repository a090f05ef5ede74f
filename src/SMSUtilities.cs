using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace SMSScheduler
{
    public class SMSUtilities
    {
        /// <summary>
        /// Blocks empty strings, lengths that are not a multiple of 4 and any whitespace before
        /// trying a strict decode. For example, "abc" fails on length alone.
        /// </summary>
        public static bool IsBase64(string base64String)
        {
            try
            {
                if (string.IsNullOrEmpty(base64String) ||
                    base64String.Length % 4 != 0
                   || base64String.Contains(" ") || base64String.Contains("\t") || base64String.Contains("\r") || base64String.Contains("\n"))
                    return false;

                Convert.FromBase64String(base64String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static byte[] DecodeUrlBase64(string s)
        {
            // Turns URL-safe base64 into standard form and pads it to a multiple of 4. For
            // example, a 6-character input becomes 8 characters with "==" added.
            s = s.Replace('-', '+').Replace('_', '/').PadRight(4 * ((s.Length + 3) / 4), '=');

            return Convert.FromBase64String(s);
        }
        /// <summary>
        /// Chooses the gateway style from MethodType, which is the row's Remark. Any exception is
        /// logged and an empty string is returned.
        /// </summary>
        public static string InvokeSMSAlert(string SMSGatewayURL, string userId, string Password, string ToNo, string Message, string MethodType, string Parameters, int TrayId, string GUID, string templateid)
        {
            string response_String = "";
            string urlQueryString = "";
            try
            {
                if (MethodType.Contains("json"))
                {
                    // Parameters must hold at least two key=value pairs: the first value is the
                    // API key, the second is the sender id. Fewer pairs throws, and that is caught
                    // below.
                    string[] parts = Parameters.Split('&');
                    string[] parts1 = parts[0].Split('=');
                    string[] parts2 = parts[1].Split('=');
                    string APIKey = parts1[1].Trim();
                    string display = parts2[1].Trim();
                    response_String = MakeWebRequestJSON(SMSGatewayURL, APIKey, ToNo, Message, display);
                }
                else if (MethodType.Contains("thridParty"))
                {
                    // A message that passes IsBase64 is decoded as UTF-8 before it is put into the
                    // query. Plain text such as "Test" passes IsBase64 too, but its bytes are not
                    // valid UTF-8.
                    if (IsBase64(Message))
                    {
                        byte[] decodedBytes = DecodeUrlBase64(Message);
                        try
                        {
                            Message = new UTF8Encoding(false, true).GetString(decodedBytes);
                        }
                        catch (ArgumentException)
                        {
                            // Not valid UTF-8: the message is plain text and stays as it is.
                        }
                    }

                    // The message is URL-encoded before it goes into the query string.
                    Parameters = Parameters.Replace("#to", ToNo.Trim()).Replace("#message", Uri.EscapeDataString(Message));
                    urlQueryString = SMSGatewayURL + "?" + Parameters;
                    response_String = MakeWebRequest(urlQueryString);
                }
                else
                {
                    // Fills the #to, #message, #GUID and #templateid placeholders in the parameter
                    // template; the message is URL-encoded.
                    Parameters = Parameters.Replace("#to", ToNo.Trim()).Replace("#message", Uri.EscapeDataString(Message)).Replace("#GUID", GUID)
                        .Replace("#templateid", templateid).Replace("#GUID", GUID);
                    urlQueryString = SMSGatewayURL + "?" + Parameters;
                    // Only the gateway URL is logged, not the query that holds the message.
                    WriteToFile("urlQueryString:" + SMSGatewayURL);
                    response_String = MakeWebRequest(urlQueryString);
                }
            }
            catch (Exception ex)
            {
                WriteToFile("Service Exception:" + ex.Message);
            }

            return response_String;
        }

        protected static string MakeWebRequestJSON(string SMSGatewayURL, string APIKey, string to, string message, string display)
        {
            string strRetVal = "";
            try
            {


                // The JSON body is built by joining strings; the message is escaped for a JSON
                // string, while any quotes in the number are copied into the body as they are.
                string json_string = "{\r\n\"apikey\": \"" + APIKey + "\",\r\n\"senderid\": \"" + display + "\",\r\n\"unicode\": \"yes\",\r\n\"schedule\": \"\",\r\n\"sending-time\": \"\",\r\n\"message-type\": \"sms\",\r\n\"sms-list\": [\r\n{\r\n\"message\": \"" + HttpUtility.JavaScriptStringEncode(message) + "\",\r\n\"mobiles\": \"" + to + "\",\r\n\"client-sms-ids\": \"\"\r\n}\r\n]\r\n}";

                var client = new WebClient();
                client.Headers["Content-type"] = "application/json";
                client.Encoding = Encoding.UTF8;
                strRetVal = client.UploadString(SMSGatewayURL, "POST", json_string);
            }
            catch (Exception ex)
            {
                WriteToFile("Service Exception:" + ex.Message);
            }

            return strRetVal;
        }
        /// <summary>
        /// Sends a POST with an empty body. All the data travels in the URL, and only the first
        /// line of the response is returned.
        /// </summary>
        public static string MakeWebRequest(string strURL)
        {
            string PostContents = "";
            StreamWriter szWriter = null;
            HttpWebRequest objHttp = null;
            string szOutput = null;

            objHttp = (HttpWebRequest)HttpWebRequest.Create(strURL);

            objHttp.Method = "POST";
            objHttp.ContentType = @"application/x-www-form-urlencoded";


            using (szWriter = new StreamWriter(objHttp.GetRequestStream()))
            {
                szWriter.Write(PostContents); //write post contents to stream.
            }

            HttpWebResponse objResponse = null;

            // Failures here are not caught in this method; the caller catches them. The using
            // blocks close the writer, response and reader either way.
            using (objResponse = (HttpWebResponse)objHttp.GetResponse())
            using (StreamReader szReader = new StreamReader(objResponse.GetResponseStream()))
            {
                szOutput = szReader.ReadLine();
            }
            return szOutput;
        }
        public static void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // One file per day, named from the short date with "/" replaced by "_" so the name is
            // valid. The name format depends on the machine's culture.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".txt";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
    }
}
