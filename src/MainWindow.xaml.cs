using Kit_Studio_2017.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Kit_Studio_2017
{
    /// <summary>
    /// Lists the kit configuration files under the uniform root folder and opens them in the editor.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            FillKitList();
        }

        /// <summary>
        /// Lists every *.bin file in the uniform root folder and its subfolders that fits the
        /// editor's 120-byte buffer.
        /// </summary>
        private void FillKitList()
        {
            lbKits.Items.Clear();
            string uniformRoot = Settings.Default.uniformRoot;
            if (!Directory.Exists(uniformRoot))
            {
                lblStatus.Content = "Please choose the uniform root folder in Settings ...";
                return;
            }

            foreach (FileInfo binFile in new DirectoryInfo(uniformRoot).EnumerateFiles("*.bin", SearchOption.AllDirectories).Where(f => f.Length <= 120))
            {
                lbKits.Items.Add(ReadKitListItem(binFile));
            }
            lblStatus.Content = String.Format("{0} kit files found in {1}", lbKits.Items.Count, uniformRoot);
        }

        /// <summary>
        /// Reads only the fields that the list's icon and colours show, at the offsets and bits of
        /// KitConfigOffsetMap.
        /// </summary>
        private static KeyValuePair<FileInfo, KitConfigWindow.KitConfigStruct> ReadKitListItem(FileInfo binFile)
        {
            // As in the editor, a short file leaves the rest of the 120-byte buffer zero.
            byte[] kitKonfig = new byte[120];
            File.ReadAllBytes(binFile.FullName).CopyTo(kitKonfig, 0);

            var kcom = KitConfigWindow.KitConfigOffsetMap;
            KitConfigWindow.KitConfigStruct _KCS = new KitConfigWindow.KitConfigStruct();
            _KCS.ShirtPattern = KitConfigWindow.DecodeByteValue(KitConfigWindow.Slice(kitKonfig, (int)kcom["shirtPattern"][0], (int)kcom["shirtPattern"][1]), kcom, "shirtPattern");
            _KCS.ShirtColor1 = KitConfigWindow.DecodeRGBColorValue(KitConfigWindow.Slice(kitKonfig, (int)kcom["shirtColor1"][0], (int)kcom["shirtColor1"][1]), kcom, "shirtColor1");
            _KCS.ShirtColor2 = KitConfigWindow.DecodeRGBColorValue(KitConfigWindow.Slice(kitKonfig, (int)kcom["shirtColor2"][0], (int)kcom["shirtColor2"][1]), kcom, "shirtColor2");
            return new KeyValuePair<FileInfo, KitConfigWindow.KitConfigStruct>(binFile, _KCS);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsForm settingsForm = new SettingsForm();
            settingsForm.Owner = this;
            settingsForm.ShowDialog();
            FillKitList();
        }

        private void btnEditKit_Click(object sender, RoutedEventArgs e)
        {
            int index = lbKits.SelectedIndex;
            FileInfo binFile = ((KeyValuePair<FileInfo, KitConfigWindow.KitConfigStruct>)lbKits.SelectedItem).Key;
            // The team ID is the first run of three or more digits in the file name, the run
            // that Fix team ID replaces.
            Match teamIDMatch = Regex.Match(binFile.Name, @"[0-9]{3,}");

            KitConfigWindow kitConfigWindow = new KitConfigWindow(binFile.Name, binFile.FullName, teamIDMatch.Success ? int.Parse(teamIDMatch.Value) : 0);
            kitConfigWindow.Owner = this;
            kitConfigWindow.ReadKitConfigFile();
            kitConfigWindow.ShowDialog();

            // Read again so that a saved change shows; lblStatus keeps what the editor wrote.
            lbKits.Items[index] = ReadKitListItem(binFile);
            lbKits.SelectedIndex = index;
        }
    }
}
