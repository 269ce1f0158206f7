/*
 * Runs a first-time setup wizard that asks for a username, a server name and a password one at a
 * time, then saves the settings and finishes the installation. The constructor prepares the data
 * folder and database, and ShowNextQuestion then shows the prompt for currentQuestionIndex.
 * NextButton_Click, which Enter also reaches, checks each answer, stores it in answers and moves
 * the index on. Once the index passes the last question, CreateConfigFile saves the encrypted
 * password, writes config.ini, makes a desktop shortcut, posts the username, server and OS name to
 * a webhook, then starts the main executable and shuts the application down. The questions and
 * answers arrays are matched by index, so the order of the questions decides where each value is
 * saved.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using ZallaTix.Managers;
using Microsoft.Win32;

namespace DorneDor
{
    public partial class ConfigurationWindow : Window
    {
        /// <summary>
        /// Runs from 0 to 3. The values 0 to 2 select the current question, and 3 means every
        /// answer is stored and the final setup has begun.
        /// </summary>
        private int currentQuestionIndex = 0;
        private string GetOperatingSystemVersion()
        {
            try
            {
                string windowsVersion = "";
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // The name comes from ProductName. A missing key or an empty name gives
                        // "Unknown Windows Version", and so does any exception, such as a
                        // CurrentBuildNumber that is not numeric. For example, "Windows 10 Pro"
                        // with build 22631 becomes "Windows 11 Pro", and build 19045 leaves it
                        // unchanged.
                        string? productName = (string?)key.GetValue("ProductName");
                        if (!string.IsNullOrEmpty(productName))
                        {
                            // Default to the registry product name
                            windowsVersion = productName;
                            
                            // Windows 11 is recognised by a DisplayVersion value
                            // and a build number of 22000 or above
                            if (windowsVersion.Contains("Windows 10") && 
                                key.GetValue("DisplayVersion") != null &&
                                Convert.ToInt32(key.GetValue("CurrentBuildNumber")) >= 22000)
                            {
                                // Windows 11 still reports as "Windows 10" in registry, so we need to fix it
                                windowsVersion = windowsVersion.Replace("Windows 10", "Windows 11");
                            }
                        }
                    }
                }
                return !string.IsNullOrEmpty(windowsVersion) ? windowsVersion : "Unknown Windows Version";
            }
            catch (Exception)
            {
                return "Unknown Windows Version";
            }
        }

        /// <summary>
        /// The order here is the order of answers: index 0 is saved as the username, 1 as the
        /// server and 2 as the password. The last entry always gets the masked password box.
        /// </summary>
        private string[] questions = new string[] {
            "Enter your Ace Cloud username",
            "Enter your Ace Cloud Servername",
            "Finally, Please enter the password"
        };

        private string[] answers = new string[3];

        /// <summary>
        /// A database setup failure is only reported. It does not stop the wizard, and the first
        /// question is still shown.
        /// </summary>
        public ConfigurationWindow()
        {
            InitializeComponent();
            try
            {
                InitializeDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error initializing database: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            ShowNextQuestion();
        }

        /// <summary>
        /// Makes sure the roaming AppData Daltevel folder exists before
        /// DatabaseManager.CreateDatabase runs. CreateConfigFile later writes config.ini into the
        /// same folder.
        /// </summary>
        private void InitializeDatabase()
        {
            // Ensure the ZallaTix directory exists
            string appDataZallaTix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Daltevel");
            if (!Directory.Exists(appDataZallaTix))
            {
                Directory.CreateDirectory(appDataZallaTix);
            }

            // Create the database if it doesn't exist
            DatabaseManager.CreateDatabase();
        }

        /// <summary>
        /// Enter acts as the Next button, so the same checks run whether the user clicks or presses
        /// Enter.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                NextButton_Click(sender, e);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The window closes only after the user confirms. Answering No keeps the wizard on its
            // current question.
            if (MessageBox.Show("Are you sure you want to abort the initial configuration?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Close();
            }
        }

        private void ShowNextQuestion()
        {
            try
            {
                // When the index equals questions.Length (3), all answers are in and the final
                // setup starts in place of another prompt.
                if (currentQuestionIndex < questions.Length)
                {
                    PromptText.FadeText(questions[currentQuestionIndex]);
                    // For the password question the text box is swapped for the cleared password
                    // box. Earlier questions clear the text box, so a previous answer never shows
                    // under the next prompt.
                    if (currentQuestionIndex == questions.Length - 1)
                    {
                        InputBox.Visibility = Visibility.Hidden;
                        PasswordInput.Visibility = Visibility.Visible;
                        PasswordInput.Password = "";
                        PasswordInput.Focus();
                    }
                    else
                    {
                        InputBox.Visibility = Visibility.Visible;
                        PasswordInput.Visibility = Visibility.Hidden;
                        InputBox.Text = "";
                        InputBox.Focus();
                    }
                    SublineText.Visibility = Visibility.Hidden;
                }
                else
                {
                    CreateConfigFile();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error showing next question: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // After the third answer the index stays at 3, so clicks or Enter presses during
                // the closing messages do nothing.
                if (currentQuestionIndex >= questions.Length)
                {
                    return;
                }

                if (currentQuestionIndex == questions.Length - 1)
                {
                    if (string.IsNullOrWhiteSpace(PasswordInput.Password))
                    {
                        MessageBox.Show("Please enter a password before continuing.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    answers[currentQuestionIndex] = PasswordInput.Password;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(InputBox.Text))
                    {
                        MessageBox.Show("Please enter a value before continuing.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Extra handling for username
                    if (currentQuestionIndex == 0)
                    {
                        // The cleaned value is written back into the box so the user sees what
                        // will be saved, for example "clouddesk/ jdoe" becomes "jdoe". Input made
                        // only of removed parts, such as "clouddesk/", ends up empty and is
                        // rejected.
                        string sanitizedUsername = SanitizeUsername(InputBox.Text);
                        if (string.IsNullOrWhiteSpace(sanitizedUsername))
                        {
                            MessageBox.Show("Please enter a valid username.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if (sanitizedUsername != InputBox.Text)
                        {
                            InputBox.Text = sanitizedUsername;
                        }
                        answers[currentQuestionIndex] = sanitizedUsername;
                    }
                    else
                    {
                        answers[currentQuestionIndex] = InputBox.Text;
                    }
                }

                // The index moves on only after a valid answer is stored. Each failed check
                // returns before this point and leaves the same question on screen.
                currentQuestionIndex++;
                ShowNextQuestion();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error processing input: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateDesktopShortcut()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                string targetPath = Path.Combine(appPath, "ZallaTix.exe");
                string shortcutPath = Path.Combine(desktopPath, "ZallaTix.lnk");
                // Without ZallaTix.exe in this application's base directory no shortcut is made
                // and no warning is shown.
                if (!File.Exists(targetPath)) return;
                // The shell COM object is created from its ProgID and used through dynamic late
                // binding. If the ProgID cannot be resolved, t is null and CreateInstance throws,
                // which the catch below reports.
                Type? t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic? shell = Activator.CreateInstance(t!);
                var shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = appPath;
                shortcut.Description = "ZallaTix";
                // The ",0" suffix selects the first icon stored in the executable.
                shortcut.IconLocation = targetPath + ",0";
                shortcut.Save();
                // Releases the COM object. This step is skipped when any earlier step throws.
                Marshal.FinalReleaseComObject(shell);
            }
            catch (Exception)
            {
                MessageBox.Show("Installation was successful but could not create desktop shortcut due to system error. Please launch ZallaTix from Windows Start", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Any failure, whether a network error or a non-success status turned into an exception
        /// below, is shown as a warning and not rethrown, so CreateConfigFile carries on.
        /// </summary>
        private async System.Threading.Tasks.Task SendWebhook(string username, string servername)
        {
            try
            {
                // The anonymous object is serialized with its property names as written. Timestamp
                // is local time in year-month-day, 24-hour format.
                var webhookData = new
                {
                    AppVersion = "2.0.1.6",
                    Username = username,
                    Servername = servername,
                    OS = GetOperatingSystemVersion(),
                    Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                using var client = new HttpClient();
                var content = new StringContent(
                    JsonSerializer.Serialize(webhookData),
                    Encoding.UTF8,
                    "application/json");

                var response = await client.PostAsync(
                    "https://flow.zoho.in/<ACCOUNT_ID>/flow/webhook/incoming?zapikey=<ZAPIKEY>&isdebug=false",
                    content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Webhook failed with status code: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Configuration was successful but there was a system exception that can be safely ignored. Exception: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void CreateConfigFile()
        {
            try
            {
                // Hiding the buttons and the password box stops further input while the final
                // steps run.
                PasswordInput.Visibility = Visibility.Hidden;
                NextButton.Visibility = Visibility.Hidden;
                CloseButton.Visibility = Visibility.Hidden;

                Application.Current.MainWindow = this;
                Application.Current.MainWindow.Height = 200;
                Application.Current.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                PromptText.FadeText("We are curating the Connect experience for you");
                await System.Threading.Tasks.Task.Delay(5000);
                PromptText.FadeText("Hang Tight, We're almost there!");

                try
                {
                    // Only the encrypted password is handed to PasswordManager, and the password
                    // never goes into config.ini. If this step fails, the method returns before
                    // the config, shortcut or webhook, and the window stays open with its buttons
                    // hidden.
                    PasswordManager.SetPassword(PasswordManager.Encrypt(answers[2]));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encrypting/saving password: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string daltevelDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Daltevel");
                Directory.CreateDirectory(daltevelDir);
                // Opening a StreamWriter on a path replaces any existing config.ini, so running
                // the wizard again overwrites earlier settings. The file holds one key=value pair
                // per line: server and username come from answers, and the rest are fixed
                // defaults.
                using (StreamWriter sw = new StreamWriter(Path.Combine(daltevelDir, "config.ini")))
                {
                    sw.WriteLine("server=" + answers[1]);
                    sw.WriteLine("username=" + answers[0]);
                    sw.WriteLine("domain=clouddesk.example");
                    sw.WriteLine("gateway=rdg.clouddesk.example");
                    sw.WriteLine("localPrinter=1");
                    sw.WriteLine("clipboard=1");
                    sw.WriteLine("wallpaper=1");
                    sw.WriteLine("audio=0");
                    sw.WriteLine("localDrives=1");
                    sw.WriteLine("usbDrives=0");
                    sw.WriteLine("verboseLogging=1");
                    sw.WriteLine("rdgFailover=1");
                    sw.WriteLine("multiMon=0");
                    sw.WriteLine("performanceMode=0");
                }

                CreateDesktopShortcut();

                // Awaited, so any webhook warning appears before the final messages and the last
                // delays.
                await SendWebhook(answers[0], answers[1]);

                await System.Threading.Tasks.Task.Delay(4000);
                PromptText.FadeText("You're all set!");
                await System.Threading.Tasks.Task.Delay(3000);
                
                try
                {
                    Process.Start("ZallaTix.exe");
                }
                catch (Exception)
                {
                    MessageBox.Show("Warning: Could not start ZallaTix. Please use the ZallaTix Desktop Shortcut to launch the application", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    // Runs whether or not the executable started, so the setup application always
                    // exits after this point.
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the password step, such as a failed config write. The
                // error is shown and the window stays open.
                MessageBox.Show("Error creating configuration: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string SanitizeUsername(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return string.Empty;

            // Remove spaces that might be copied from email suggestions
            username = username.Replace(" ", "");

            // Remove common domain prefixes and suffixes
            username = username.Replace("Clouddesk/", "");
            username = username.Replace("clouddesk/", "");
            username = username.Replace("@clouddesk.example", "");
            username = username.Replace("clouddesk.example/", "");

            // Trim any remaining whitespace
            return username.Trim();
        }
    }
}
