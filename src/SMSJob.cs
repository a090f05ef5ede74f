/*
 * Each scheduled pass reads the pending SMS rows through EventTransactionBL and tries to send each
 * one with SMSUtilities.InvokeSMSAlert. TrayId and Schedule_Date choose the path. Rows with TrayId
 * 0 are sent at once. Tray rows wait for their Schedule_Date, or, when they have none, are marked
 * -99 once they are two days old. The gateway reply sets the transaction to status 1 or 2, and a
 * failure on one row marks only that row.
 */
using BusinessLogicLayer;
using Quartz;
using System;
using System.Data;
using System.Threading.Tasks;

namespace SMSScheduler
{
    /// <summary>
    /// Quartz does not start this job while an earlier pass is still running, so a slow pass is not
    /// overlapped by the next ten-second firing.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SMSJob : IJob
    {
        /// <summary>
        /// Nothing inside is awaited, so the whole pass runs on the Quartz worker thread before the
        /// returned task completes.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            SMSUtilities.WriteToFile("SMS Sending Start  ------->");
            var eventTransactionBL = new EventTransactionBL();
            DataSet dsSMS = new DataSet();
            try
            {
                dsSMS = eventTransactionBL.GetPendingSMS();
                // Only the first table is read. If the fetch throws or returns no table, the outer
                // catch logs it and no row is changed; the next firing tries again.
                foreach (DataRow item in dsSMS.Tables[0].Rows)
                {
                    // Per-row guard: a failure on this row marks only this row as status 2 with
                    // the exception text, and the loop moves on to the next row.
                    try
                    {
                        // TrayId 0 sends at once, with no tray update and no date checks; any
                        // other value takes the tray path. A DBNull TrayId makes Convert.ToInt32
                        // throw and lands in the row's catch.
                        if (Convert.ToInt32(item["TrayId"]) != 0)
                        {
                            // Tray rows that have a Schedule_Date wait for it; rows without one go
                            // through the age check below.
                            if (item["Schedule_Date"] != DBNull.Value)
                            {
                                DateTime scDate = Convert.ToDateTime(item["Schedule_Date"]);
                                // A future Schedule_Date skips the row without updating the
                                // transaction or the tray, so it stays pending and is tried again
                                // on a later pass. The tray is marked as started once it is due.
                                if (scDate <= DateTime.Now)
                                {
                                    // Runs before InvokeSMSAlert, so a send that is rejected or
                                    // fails still leaves the tray updated while the transaction
                                    // goes to status 2.
                                    eventTransactionBL.UpdateAlertTray(Convert.ToInt32(item["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                    // The Remark column is passed as the method type that picks
                                    // the JSON, third-party or plain query-string path;
                                    // InvokeSMSAlert returns an empty string when it catches a
                                    // failure.
                                    string response_String = SMSUtilities.InvokeSMSAlert(item["URL"].ToString().Trim(),
                                        item["User_Name"].ToString().Trim(),
                                        item["Password"].ToString().Trim(),
                                        item["Alert_To"].ToString().Trim(),
                                        item["Message"].ToString().Trim(),
                                        item["Remark"].ToString().Trim(),
                                        item["Parameters"].ToString().Trim(),
                                        Convert.ToInt32(item["TrayId"]),
                                        item["GUID"].ToString(),
                                        item["SMSTemplate_Id"].ToString()
                                        );
                                    // The test is an ordinal, case-sensitive substring match: a
                                    // reply containing "success" gives status 1, and one
                                    // containing only "Success" gives status 2. If the reply
                                    // stream is empty, MakeWebRequest returns null and Contains
                                    // throws into the row's catch.
                                    if (response_String.Contains("MessageSent") || response_String.Contains("success"))
                                    {
                                        eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 1, "Sms Send Successfully");
                                    }
                                    else
                                    {
                                        SMSUtilities.WriteToFile("Issue in sms Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "ClientMessage------->" + response_String);
                                        // The raw reply is stored as the transaction's message; it
                                        // is empty after a caught send failure.
                                        eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 2, response_String);
                                    }
                                }
                            }
                            else
                            {
                                // An unscheduled tray row needs a Creation_Date; a DBNull here
                                // throws, and the catch marks the row as status 2.
                                DateTime CreationDate = Convert.ToDateTime(item["Creation_Date"]);
                                SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "Creation_Date------->" + CreationDate);
                                // The cutoff is the current time minus 48 hours. A row created 49
                                // hours ago is marked -99 and never sent, and a row created 47
                                // hours ago is sent in this pass.
                                if (CreationDate <= DateTime.Now.AddDays(-2))
                                {
                                    SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "Creation_Date------->" + CreationDate);
                                    // Neither the tray nor the gateway is touched for these rows.
                                    eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), -99, "2 days before Old Data status changed");
                                    // continue goes on with the next row in the same pass.
                                    continue;
                                }
                                eventTransactionBL.UpdateAlertTray(Convert.ToInt32(item["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                string response_String = SMSUtilities.InvokeSMSAlert(item["URL"].ToString().Trim(),
                                                                   item["User_Name"].ToString().Trim(),
                                                                   item["Password"].ToString().Trim(),
                                                                   item["Alert_To"].ToString().Trim(),
                                                                   item["Message"].ToString().Trim(),
                                                                   item["Remark"].ToString().Trim(),
                                                                   item["Parameters"].ToString().Trim(),
                                                                   Convert.ToInt32(item["TrayId"]),
                                                                    item["GUID"].ToString(),
                                        item["SMSTemplate_Id"].ToString()
                                                                   );
                                if (response_String.Contains("MessageSent") || response_String.Contains("success"))
                                {
                                    eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 1, "Sms Send Successfully");
                                }
                                else
                                {
                                    SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "ClientMessage------->" + response_String);
                                    eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 2, response_String);
                                }
                            }
                        }
                        else
                        {
                            string response_String = SMSUtilities.InvokeSMSAlert(item["URL"].ToString().Trim(),
                                item["User_Name"].ToString().Trim(),
                                item["Password"].ToString().Trim(),
                                item["Alert_To"].ToString().Trim(),
                                item["Message"].ToString().Trim(),
                                item["Remark"].ToString().Trim(),
                                item["Parameters"].ToString().Trim(),
                                Convert.ToInt32(item["TrayId"]),
                                item["GUID"].ToString(),
                                        item["SMSTemplate_Id"].ToString()
                                );
                            if (response_String.Contains("MessageSent") || response_String.Contains("success"))
                            {
                                eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 1, "Sms Send Successfully");
                            }
                            else
                            {
                                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "ClientMessage------->" + response_String);
                                eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 2, response_String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Transaction_Id is converted again here. If that column caused the
                        // failure, or if UpdateTransaction throws, the exception leaves this
                        // catch, reaches the outer handler and leaves the remaining rows for the
                        // next pass.
                        SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(item["Transaction_Id"]) + "ClientMessage------->" + ex.Message);
                        eventTransactionBL.UpdateTransaction(Convert.ToInt32(item["Transaction_Id"]), 2, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch only logs: no transaction is updated and nothing is rethrown, so
                // Quartz records a completed run and the next firing picks up the pending rows
                // again.
                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + 0 + "ClientMessage------->" + ex.Message);
                SMSUtilities.WriteToFile("Issue in SMS Job -------> " + ex.Message);
            }
        }
    }
}
