/*
 * Sends mail in one of two ways: through the SendGrid client with a fixed sender and an API key
 * constant, or through an SMTP server whose host and credentials the caller supplies. The SendGrid
 * methods await the send and only write success or failure to debug output, so a rejected message
 * does not throw back to the caller.
 */
using SendGrid;
using SendGrid.Helpers.Mail;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace RALRENOR.Backend.Utilities
{
    class Email
    {
        private const string SendGridAPIKey = "YOUR_SENDGRID_API_KEY";

        public static async Task SendGridEmail(string toEmail, string subject, string plainTextContent, string htmlContent)
        {
            var apiKey = SendGridAPIKey;
            var client = new SendGridClient(apiKey);

            var from = new EmailAddress("notifications@mailer.example", "RALRENOR Notifications");
            // The recipient address also serves as its own display name.
            var to = new EmailAddress(toEmail, toEmail);
            var msg = MailHelper.CreateSingleEmail(from, to, subject, plainTextContent, htmlContent);

            var response = await client.SendEmailAsync(msg);
            var status = response.IsSuccessStatusCode ? "succeeded" : "FAILED";
            Debug.WriteLine($"Email to {toEmail} {status}.");
        }

        public static async Task SendSimpleEmail(string toEmail, string subject, string body)
        {
            var client = new SendGridClient(SendGridAPIKey);
            var from = new EmailAddress("notifications@mailer.example", "RALRENOR Notifications");
            var to = new EmailAddress(toEmail);
            // The same body is sent as both the plain-text part and the HTML part.
            var msg = MailHelper.CreateSingleEmail(from, to, subject, body, body);
            var response = await client.SendEmailAsync(msg);
            var status = response.IsSuccessStatusCode ? "succeeded" : "FAILED";
            Debug.WriteLine($"Email to {toEmail} {status}.");
        }
        public static void SendEmail(string host, int port, string username, string password, string toEmail, string fromEmail, string subject, string body, bool enableSSL = true)
        {
            // Create the email message
            using var mail = new MailMessage(fromEmail, toEmail)
            {
                Subject = subject,
                Body = body
            };

            // Set up the SMTP client
            using var smtpClient = new SmtpClient()
            {
                Credentials = new NetworkCredential(username, password),
                Host = host,
                Port = port,
                EnableSsl = enableSSL,  // Enables SSL/TLS for secure email delivery
            };
            // This is a process-wide setting, so it also changes the protocol for any other
            // connection made through ServicePointManager in the same process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;  // Required to send email via SMTP
            // Send blocks until it finishes and throws on SMTP failure; afterwards the using
            // declarations dispose the client and the message when the method ends.
            smtpClient.Send(mail);  // Send the email
        }
    }
}
