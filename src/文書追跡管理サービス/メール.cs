/*
 * Builds one message addressed to every entry in to and sends it synchronously, disposing the
 * message and SMTP client whether the send succeeds or throws.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace 文書追跡管理サービス
{
    /// <summary>
    /// 通知メールを送る。SMTPサーバーと差出人は、App.configのsystem.net/mailSettingsで指定する
    /// </summary>
    static class メール
    {
        public static void send(List<string> to, string subject, string body)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient smtp = new SmtpClient())
            {
                // With an empty list the message has no recipient, and Send then throws.
                foreach (string address in to)
                {
                    message.To.Add(address);
                }
                message.Subject = subject;
                message.Body = body;
                smtp.Send(message);
            }
        }
    }
}
