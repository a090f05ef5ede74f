// Stand-in for the outside HTTP SMS gateways that SMSUtilities.InvokeSMSAlert talks to, which
// cannot be had here. It answers the two request forms that SMSUtilities sends from what each
// request holds, and appends each accepted SMS to an outbox file instead of delivering it.
// Usage: mono SmsGateway.exe <port> <outbox file>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SmsGateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("SMS gateway stand-in on port " + args[0] + ", outbox " + args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // The json style posts a JSON body; the query styles post an empty body.
                    answer = body.Length > 0 ? AnswerJson(body, args[1]) : AnswerQuery(context.Request.QueryString, args[1]);
                }
                catch (Exception ex)
                {
                    answer = "Error: " + ex.Message;
                }
                // Refusals are answered with status 200 too, with the error text as the body.
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string AnswerJson(string body, string outbox)
        {
            var request = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body);
            string apikey = Field(request, "apikey");
            var smsList = (request.ContainsKey("sms-list") ? (object[])request["sms-list"] : new object[0]).Cast<Dictionary<string, object>>().ToList();
            if (apikey == "" || smsList.Count == 0 || smsList.Any(sms => Field(sms, "mobiles") == "" || Field(sms, "message") == ""))
            {
                return "{\"status\": \"error\", \"description\": \"apikey, mobiles and message are required\"}";
            }
            foreach (var sms in smsList)
            {
                Accept(outbox, Field(sms, "mobiles"), Field(sms, "message"), new[] { "apikey=" + apikey, "senderid=" + Field(request, "senderid") });
            }
            return "{\"status\": \"success\", \"accepted\": " + smsList.Count + "}";
        }

        private static string AnswerQuery(NameValueCollection query, string outbox)
        {
            string to = query["to"] ?? "", message = query["message"] ?? "";
            if (to == "" || message == "")
            {
                return "Error: to and message are required";
            }
            Accept(outbox, to, message, query.AllKeys.Where(key => key != "to" && key != "message").Select(key => key + "=" + query[key]));
            return "MessageSent to " + to;
        }

        private static string Field(Dictionary<string, object> values, string name)
        {
            return values.ContainsKey(name) ? Convert.ToString(values[name]).Trim() : "";
        }

        private static void Accept(string outbox, string to, string message, IEnumerable<string> fields)
        {
            string line = string.Join("\t", new[] { to, message }.Concat(fields));
            Console.WriteLine("Accepted: " + line);
            File.AppendAllText(outbox, line + Environment.NewLine);
        }
    }
}
