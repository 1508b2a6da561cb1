/*
 * Runs a serial-number gate and licence agreement while the main window stays hidden. On load, a
 * serial stored in the settings file is checked; otherwise SerOKClick checks a typed one and saves
 * it when it matches. Either way, a match hides the input grid and adds the code-built Accept
 * button to the layout. Accept makes the main window visible. Decline closes it with DirectClose
 * and shuts the application down. The licence text is in English or German, chosen from the UI
 * culture and then switched with the radio buttons.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;

namespace FennoVex
{
    /// <summary>
    /// Interaction logic for StartUpWindow.xaml
    /// </summary>
    public partial class StartUpWindow : Window
    {
        /// <summary>
        /// Built in code rather than in XAML, so the window has no Accept control until a serial
        /// matches and the button is added to contentGrid.
        /// </summary>
        private Button _btnAccept;

        public StartUpWindow()
        {
            this.InitializeComponent();

            tbVersion.Text = Constants.VERSION_STRING;

            // and prepare the accept button
            this._btnAccept = new Button();
            // This caption is replaced by SetLanguage, which runs at the end of
            // WindowLoadedHandler.
            this._btnAccept.Content = "I Accept ...";
            this._btnAccept.Click += new RoutedEventHandler(AcceptClick);
            this._btnAccept.Margin = new Thickness(10, 0, 10, 0);
        }

        private void AcceptClick(object sender, RoutedEventArgs e)
        {
            // The main window is made visible before this window closes, so ClosedHandler finds it
            // visible and leaves it open.
            Application.Current.MainWindow.Visibility = Visibility.Visible;
            this.Close();
        }

        private void DeclineClick(object sender, RoutedEventArgs e)
        {
            Window1 win = Application.Current.MainWindow as Window1;
            // The main window is closed first; the application shutdown follows after this window
            // is closed.
            win.DirectClose();
            this.Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Closing this window without Accept or Decline closes the hidden main window too, so the
        /// program ends. After Decline the closed main window is no longer the main window.
        /// </summary>
        private void ClosedHandler(object sender, EventArgs e)
        {
            Window1 win = Application.Current.MainWindow as Window1;
            if (win != null && win.Visibility != Visibility.Visible)
                win.DirectClose();
        }

        private void WindowLoadedHandler(object sender, RoutedEventArgs e)
        {
            // try to read serial number from file
            string sernum = "";
            // SerOKClick writes the same file, so a serial accepted once is found again on the
            // next start.
            string path = Constants.APP_CONFIG_PATH + Path.DirectorySeparatorChar + "ppsettings.txt";
            if (File.Exists(path))
            {
                StreamReader reader = null;
                try
                {
                    reader = new StreamReader(path);
                    // Only the first line of the file is taken as the serial.
                    sernum = reader.ReadLine();
                }
                catch { sernum = ""; }
                finally
                {
                    if (reader != null)
                    {
                        try
                        {
                            reader.Close();
                        }
                        catch { }
                    }
                    reader = null;
                }
            }

            if (sernum.Length > 0)
            {
                // Matches exactly four lowercase hex digits followed by ten characters from the
                // listed alphabet. Only lowercase is accepted, which is how SerOKClick stores the
                // serial.
                Regex reg = new Regex("^([0-9abcdef]{4})([ybndrfg8ejkmcpqxot1uwisza345h769]{10})$");
                Match match = reg.Match(sernum);
                if (match.Success)
                {
                    // The four-digit prefix is parsed as a hex number.
                    long pos = Int64.Parse(match.Groups[1].Value, NumberStyles.AllowHexSpecifier);
                    // The prefix becomes a byte position: the constant is subtracted and the
                    // result is shifted left by four, which multiplies it by 16.
                    pos = (pos - 23040) << 4;
                    Uri uri = new Uri("Images/s3logo2.jpg", UriKind.Relative);
                    // Six bytes are read from that position in the embedded image resource; these
                    // are the bytes the rest of the serial is checked against.
                    BinaryReader binReader = new BinaryReader(Application.GetResourceStream(uri).Stream);
                    binReader.BaseStream.Seek(pos, SeekOrigin.Begin);
                    byte[] buf = new byte[6];
                    binReader.Read(buf, 0, buf.Length);
                    binReader.Close();
                    System.Text.ZBase32Encoder encoder = new System.Text.ZBase32Encoder();
                    // Six bytes are 48 bits, and z-base-32 uses 5 bits per character, so the
                    // encoding has ten characters, the length the regex requires after the prefix.
                    string enc1 = encoder.Encode(buf);

                    // The serial is valid only if it equals the prefix followed by the encoding of
                    // the bytes that prefix points to.
                    if (sernum.Equals(match.Groups[1].Value + enc1))
                    {
                        // if serial is valid hide the serial input and offer the accept button
                        gridInput.Visibility = Visibility.Collapsed;
    
                        this.btnCancel.Content = "I Decline";
                       
                        // modify the layout and add the agree button
                        Grid.SetColumn(this._btnAccept, 0);
                        // Column 0 and row 5 of contentGrid are where the Accept button is placed.
                        Grid.SetRow(this._btnAccept, 5);
                        this.contentGrid.Children.Add(this._btnAccept);
                    }
                }
            }

            // check the UI culture to decide what language to display the agreement text in
         
            this.SetLanguage(System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);          
        }

        private void SerOKClick(object sender, RoutedEventArgs e)
        {
            // Lowercasing lets typed serials in uppercase pass the lowercase-only pattern.
            string sernum = this.tbInput.Text.ToLowerInvariant();
            Regex reg = new Regex("^([0-9abcdef]{4})([ybndrfg8ejkmcpqxot1uwisza345h769]{10})$");
            Match match = reg.Match(sernum);
            if (match.Success)
            {
                long pos = Int64.Parse(match.Groups[1].Value, NumberStyles.AllowHexSpecifier);
                pos = (pos - 23040) << 4;
                Uri uri = new Uri("Images/s3logo2.jpg", UriKind.Relative);
                BinaryReader binReader = new BinaryReader(Application.GetResourceStream(uri).Stream);
                binReader.BaseStream.Seek(pos, SeekOrigin.Begin);
                byte[] buf = new byte[6];
                binReader.Read(buf, 0, buf.Length);
                binReader.Close();
                System.Text.ZBase32Encoder encoder = new System.Text.ZBase32Encoder();
                string enc1 = encoder.Encode(buf);
                // if its valid also take care of writing it to disk
                if (sernum.Equals(match.Groups[1].Value + enc1))
                {
                    string path = Constants.APP_CONFIG_PATH + Path.DirectorySeparatorChar + "ppsettings.txt";
                    StreamWriter writer = null;
                    try
                    {
                        // The file is overwritten, not appended to, so the settings file holds
                        // only the latest accepted serial.
                        writer = new StreamWriter(path, false);
                        writer.WriteLine(sernum);
                        writer.Flush();
                    }
                    catch { }
                    finally
                    {
                        if (writer != null)
                        {
                            try
                            {
                                writer.Close();
                            }
                            catch { }
                        }
                        writer = null;
                    }
                    gridInput.Visibility = Visibility.Collapsed;
                    this.btnCancel.Content = "I Decline";

                    // modify the layout and add the agree button
                    Grid.SetColumn(this._btnAccept, 0);
                    Grid.SetRow(this._btnAccept, 5);
                    this.contentGrid.Children.Add(this._btnAccept);
                    return;
                }
            }
            // Every rejected entry, whether it fails the pattern or the byte check, blocks the UI
            // thread for one second before the message appears.
            Thread.Sleep(1000);
            MessageBox.Show(this, "Serial not correct", "Check", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void OpenPDFClick(object sender, RoutedEventArgs e)
        {
            // The file name has no directory. If starting the process fails for any reason, the
            // catch shows the message instead.
            string pdfFile = "licenceconditions_ppqt_en.pdf";

            // decide which text is displayed
            if (rbGerman.IsChecked == true)
                pdfFile = "lizenzvertrag_ppqt_de.pdf";

            try
            {
                Process pr = new Process();
                pr.StartInfo.FileName = pdfFile;
                pr.Start();
            }
            catch
            {
                MessageBox.Show(this, 
                    "Sorry, could not open the PDF. You can find it in the installation directory of PixelPatch.", 
                    "Failed to open", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Exclamation);
            }
        }

        private void CheckedLanguageChanged(object sender, RoutedEventArgs e)
        {
            // decide which text is displayed
            if (rbGerman.IsChecked == true)
                SetLanguage("de");
            else
                SetLanguage("en");
        }

        private void SetLanguage(string lang)
        {
            // Any code other than "de" shows English, so an unrecognised culture falls back to
            // English.
            switch (lang)
            {
                case "de":
                    this.tbLicenseEnglish.Visibility = Visibility.Collapsed;
                    this.tbLicenseGerman.Visibility = Visibility.Visible;

                    this._btnAccept.Content = "Ich stimme zu";
                    this.btnCancel.Content = "Ich lehne ab";
                    this.btnPDF.Content = "Lizenz als PDF öffnen";

                    // The radio button is set only when it differs, so a language taken from the
                    // culture is also reflected in the radio buttons.
                    if (rbGerman.IsChecked != true)
                        this.rbGerman.IsChecked = true;

                    break;
                default:
                    this.tbLicenseEnglish.Visibility = Visibility.Visible;
                    this.tbLicenseGerman.Visibility = Visibility.Collapsed;

                    this._btnAccept.Content = "I accept";
                    this.btnCancel.Content = "I decline";
                    this.btnPDF.Content = "open licence as PDF";

                    if (rbEnglish.IsChecked != true)
                        this.rbEnglish.IsChecked = true;
                    break;
            }
        }
    }
}
