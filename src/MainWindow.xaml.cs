/*
 * Watches for a running process named FXTSpp and e-mails an alert over SMTP when none is found;
 * the settings live in GeneralOptions and are stored as JSON. A one-second timer calls
 * _timer_Elapsed, which does nothing until _interval has passed since _lastDate. When the process
 * is missing, it marks the label as failed through the dispatcher, stamps _lastDate and sends the
 * mail; any caught send failure goes to MailNotSent, which rewinds _lastDate so the next tick
 * retries. The Start and Stop buttons run and halt the timer, and the options button edits the
 * shared _options object in OptionsWindow, saving it only when the dialog returns true.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.Timers;
using System.IO;
using System.Linq;
using MailKit.Net.Smtp;
using MimeKit;
using MailKit.Security;

namespace FXTS2_Watchdog
{
    /// <summary>
    /// Mail settings, serialized to and from options.json by property name; every property stays
    /// null until it is loaded or set in OptionsWindow.
    /// </summary>
    public class GeneralOptions
    {
        public string TargetEmail { get; set; }
        public string SMTPAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly TimeSpan _interval = TimeSpan.FromMinutes(60); // Interval between check.
        /// <summary>
        /// Starting one day back lets the first tick after Start pass the interval test at once.
        /// </summary>
        private DateTime _lastDate = DateTime.UtcNow.AddDays(-1); //Date when we detected problem and sent the alert.
        private readonly Timer _timer;
        private const string OptionsFilename = "options.json";
        private readonly GeneralOptions _options;
        private readonly SolidColorBrush _failedBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        private readonly SolidColorBrush _okBrush = new SolidColorBrush(Color.FromRgb(0, 255, 0));

        public MainWindow()
        {
            InitializeComponent();
            // The 1000 ms tick only tests elapsed time; _interval sets how far apart the real
            // alerts are.
            _timer = new Timer(1000);
            _timer.Elapsed += _timer_Elapsed;
            if (File.Exists(OptionsFilename))
            {
                var json = File.ReadAllText(OptionsFilename);
                // The relative name resolves against the current working directory.
                _options = JsonSerializer.Deserialize<GeneralOptions>(json);
            }
            else
            {
                _options = new GeneralOptions();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed off the UI thread, so label changes go through
        /// Dispatcher.Invoke. Example: after an alert at 10:00, every tick returns early until
        /// 11:00. While the process is found, _lastDate is not moved, so the check runs on every
        /// tick.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if ((DateTime.UtcNow - _lastDate) < _interval)
                return;

            if (Process.GetProcessesByName("FXTSpp").Count() == 0)
            {
                // Stamped before sending: a sent alert holds further checks off for an hour, and a
                // failed send rewrites this in MailNotSent.
                _lastDate = DateTime.UtcNow;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Fail";
                    statusLabel.Foreground = _failedBrush;
                });
                // Send email
                MimeMessage emessage = new MimeMessage();

                try
                {
                    // The SMTP username also serves as the sender address.
                    emessage.From.Add(new MailboxAddress("FXTS2 Watchdog", _options.Username));
                    emessage.To.Add(new MailboxAddress("", _options.TargetEmail));
                    emessage.Subject = "FXTS2 isn't working";
                }
                catch (ArgumentNullException)
                {
                    MailNotSent();
                    return;
                }
                catch (ParseException)
                {
                    MailNotSent();
                    return;
                }

                BodyBuilder bodyBuilder = new BodyBuilder
                {
                    HtmlBody = "FXTS2 isn't working"
                };

                emessage.Body = bodyBuilder.ToMessageBody();

                // create a new SmtpClient
                using (SmtpClient client = new SmtpClient())
                {
                    // Each catch calls MailNotSent and returns. C# requires derived types to come
                    // before their base types, so ArgumentNullException and
                    // ArgumentOutOfRangeException precede ArgumentException.
                    try
                    {
                        // Port 465 with SslOnConnect starts TLS as soon as the socket opens,
                        // rather than upgrading later with STARTTLS.
                        client.Connect(_options.SMTPAddress, 465, SecureSocketOptions.SslOnConnect);

                        // Note: only needed if the SMTP server requires authentication
                        client.Authenticate(_options.Username, _options.Password);

                        client.Send(emessage);
                        // Passing true sends QUIT to the server before closing the connection.
                        client.Disconnect(true);
                    }
                    catch (ArgumentNullException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (ArgumentException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (MailKit.ServiceNotConnectedException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (MailKit.ServiceNotAuthenticatedException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (IOException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (SaslException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (MailKit.ProtocolException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (AuthenticationException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (MailKit.CommandException)
                    {
                        MailNotSent();
                        return;
                    }
                    catch (SslHandshakeException)
                    {
                        MailNotSent();
                        return;
                    }
                }
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "OK";
                    statusLabel.Foreground = _okBrush;
                });
            }
        }

        // The alert mail was not sent: show it, and check again on the next tick instead of waiting an hour.
        private void MailNotSent()
        {
            // Example: at 12:00 this sets _lastDate to 11:00, so the difference equals _interval,
            // is not less, and the next tick checks again. The red foreground set earlier stays in
            // place.
            _lastDate = DateTime.UtcNow - _interval;
            Application.Current.Dispatcher.Invoke(() =>
            {
                statusLabel.Content = "Fail, mail not sent";
            });
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // The dialog writes into this same _options instance, so a Save changes the in-memory
            // settings directly, and a Cancel leaves them untouched.
            OptionsWindow optionsWindow = new OptionsWindow(_options);
            optionsWindow.ShowDialog();
            if (optionsWindow.DialogResult == true)
            {
                var newJson = JsonSerializer.Serialize(_options);
                File.WriteAllText(OptionsFilename, newJson);
            }
        }
        // start button click
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // _lastDate survives a Stop and Start, so a recent alert still holds checks off until
            // its hour is over.
            _timer.Start();
            startButton.Visibility = Visibility.Hidden;
            stopButton.Visibility = Visibility.Visible;
        }

        // stop button click
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // This runs on the UI thread, so the label is set directly; its color is left as it
            // was.
            statusLabel.Content = "Not started";
            stopButton.Visibility = Visibility.Hidden;
            startButton.Visibility= Visibility.Visible;
        }
    }
}
