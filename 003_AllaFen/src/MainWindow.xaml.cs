using System;
using System.IO;
using System.Linq;
using System.Windows;
using SweetAlertSharp.Enums;

namespace AllaFen
{
    /// <summary>
    /// Installs or updates the agent: copies the ValviNex folder shipped beside this setup into
    /// C:\ValviNex and leaves the flag that the agent reads (and deletes) when it starts.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string TargetDir = @"C:\ValviNex";

        // Set by App before Show() when the first argument is "-update".
        public bool UpdateMode { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // UpdateMode is set after the constructor, so the texts are chosen here.
            ModeText.Text = UpdateMode ? "Update the ValviNex agent" : "Install the ValviNex agent";
            RunButton.Content = UpdateMode ? "Update" : "Install";
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValviNex");
                if (!Directory.Exists(source))
                    throw new DirectoryNotFoundException("The agent's files were not found: " + source);

                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                Func<string, string> target = f => Path.Combine(TargetDir, f.Substring(source.Length + 1));

                if (files.Any(f => File.Exists(target(f))))
                {
                    var confirm = new SetupAlert
                    {
                        Caption = "Replace files?",
                        Message = "Files in " + TargetDir + " will be replaced.",
                        MsgImage = SweetAlertImage.Warning,
                        MsgButton = SweetAlertButton.OKCancel,
                        OkText = "Replace",
                        CancelText = "Cancel"
                    };
                    if (confirm.ShowDialog() != SweetAlertResult.OK) return;
                }

                foreach (var f in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target(f)));
                    File.Copy(f, target(f), true);
                }

                // Program.cs of the agent checks for exactly these two flags at start.
                File.WriteAllText(Path.Combine(TargetDir, UpdateMode ? "newupdate.flag" : "newinstall.flag"), "");
                Close();
            }
            catch (Exception ex)
            {
                new SetupAlert
                {
                    Caption = UpdateMode ? "Update failed" : "Installation failed",
                    Message = ex.Message,
                    MsgImage = SweetAlertImage.Error,
                    MsgButton = SweetAlertButton.OK
                }.ShowDialog();
            }
        }
    }
}
