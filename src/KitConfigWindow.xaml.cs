/*
 * Edits one kit's binary configuration file through a form. ReadKitConfigFile loads the file into
 * a 120-byte buffer and decodes each named field into the shared KCS object. Each field is found
 * through KitConfigOffsetMap, which gives its offset, byte count, bit range and choice list.
 * SetKitConfigFormFields then loads those values into combo boxes, text boxes and colour pickers.
 * While initialPopulation is true the change handlers ignore edits; afterwards an edit sets
 * changesMade, which enables saving. Save gathers the form back into KCS, WriteKitConfigFile
 * patches the mapped bytes and bits over the file's current contents and rewrites it, and the
 * window closes, asking first only if recorded changes were not saved.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;

namespace Kit_Studio_2017
{
    public partial class KitConfigWindow : Window
    {
        /// <summary>
        /// BinFilePath is opened both to read and to rewrite the configuration; BinFileName appears
        /// only in the title and the status message.
        /// </summary>
        private string BinFileName { get; set; }
        private string BinFilePath { get; set; }
        /// <summary>
        /// The number that btnFixTeamId_Click writes into the file-name fields, zero-padded to four
        /// digits.
        /// </summary>
        private int TeamID { get; set; }
        private string TeamName { get; set; }
        /// <summary>
        /// Holds the decoded values; because KitConfigStruct is a class, the read, form and write
        /// paths all fill this same instance rather than copies.
        /// </summary>
        public KitConfigStruct KCS;
        /// <summary>
        /// Set only by Save, just before it closes the window, so Window_Closing can skip its
        /// warning.
        /// </summary>
        private Boolean isSaved;
        /// <summary>
        /// Becomes true on the first edit after population and is never cleared here; it drives
        /// both the save command's CanExecute and the close warning.
        /// </summary>
        private Boolean changesMade;
        /// <summary>
        /// Stays true until ReadKitConfigFile has filled the form, so the selections and text it
        /// sets in code are not counted as user edits.
        /// </summary>
        public bool initialPopulation = true;

        /// <summary>
        /// Stores the file and team identity and creates an empty KCS; nothing is read from disk
        /// here, so the form shows no file values until ReadKitConfigFile runs.
        /// </summary>
        public KitConfigWindow(string binFileName = "", string binFilePath = "", int teamID = 0, string teamName = "")
        {
            InitializeComponent();

            // Esc. to close window
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);

            BinFileName = binFileName;
            BinFilePath = binFilePath;
            TeamID = teamID;
            TeamName = teamName;
            KCS = new KitConfigStruct();

            Title = String.Format("Configuring kit {0} - {1}", 
                BinFileName, TeamName
            );
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down to the focused control, so Esc reaches this
        /// handler even while a combo box or text box has focus; closing then goes through
        /// Window_Closing and its unsaved-changes prompt.
        /// </summary>
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Same close path as Esc: nothing is written, and Window_Closing decides whether to warn.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Starts from Yes so the window closes without asking unless changes were recorded and
        /// Save has not written them; answering No sets e.Cancel, keeping the window and its edits
        /// open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult mbr = MessageBoxResult.Yes;
            if (changesMade && !isSaved)
            {
                mbr = MessageBox.Show("You haven't saved your changes. Do you really want to exit?", 
                    "WARNING",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );
            }

            if (mbr == MessageBoxResult.No) { e.Cancel = true; }
        }

        #region Save Command

        /// <summary>
        /// The save command is available only once a change has been recorded, so an untouched form
        /// cannot be saved.
        /// </summary>
        private void SaveCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = changesMade;
        }

        /// <summary>
        /// Delegates straight to Save, which also closes the window.
        /// </summary>
        private void SaveCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Save();
        }

        #endregion

        /// <summary>
        /// Order matters: the file is written first, then isSaved is set before Close so
        /// Window_Closing sees the save and does not prompt. The status text goes to the owner,
        /// which must be a MainWindow. If WriteKitConfigFile throws, none of the later steps run
        /// and the window stays open.
        /// </summary>
        private void Save()
        {
            WriteKitConfigFile();

            isSaved = true;
            ((MainWindow)Owner).lblStatus.Content = String.Format("Configuration of kit {0} saved ...", BinFileName);
            this.Close();
        }

        /// <summary>
        /// Returns a new array of up to aLength bytes starting at aStart; near the end of the array
        /// it returns fewer bytes rather than failing. For example, Slice(buffer, 0x68, 16) on the
        /// 120-byte buffer gives bytes 0x68–0x77.
        /// </summary>
        internal static byte[] Slice(byte[] aBytes, int aStart, int aLength)
        {
            return aBytes.Skip(aStart).Take(aLength).ToArray();
        }

        /// <summary>
        /// Reads the current file first so that bytes and bits no map entry covers, such as offsets
        /// 0x00 and 0x13, keep their existing values. It then overwrites each mapped field with the
        /// form's value, and finally truncates the file and writes all 120 bytes. The size 120 is
        /// where the last mapped field ends: nameFontFile starts at 0x68 and is 16 bytes long,
        /// ending at 0x78.
        /// </summary>
        public void WriteKitConfigFile()
        {
            // Fills and returns KCS itself, so KCS reflects the form even if the file write below
            // fails.
            KitConfigStruct _KCS = GetKitConfigFormFields();
            byte[] kitKonfig = new byte[120];

            // The buffer starts zero-filled, so a file shorter than 120 bytes leaves its tail zero
            // and is extended to 120 bytes on write. For a longer file the requested count exceeds
            // the buffer, which Stream.Read rejects.
            using (FileStream binFileStream = new FileStream(BinFilePath, FileMode.Open))
            {
                binFileStream.Read(kitKonfig, 0, (int)binFileStream.Length);
            }

            // Several fields share a byte; for example, tightKit and chestNumberSize both live in
            // 0x1B. Each bit-field write therefore reads, modifies and writes the buffer, so the
            // order of these calls does not matter as long as map entries never claim the same
            // bits.
            var kcom = KitConfigOffsetMap;
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shirtModel"][0], kcom, "shirtModel", _KCS.ShirtModel);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["collar"][0], kcom, "collar", _KCS.Collar);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["tightKit"][0], kcom, "tightKit", _KCS.TightKit);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shirtPattern"][0], kcom, "shirtPattern", _KCS.ShirtPattern);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["winterCollar"][0], kcom, "winterCollar", _KCS.WinterCollar);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["name"][0], kcom, "name", _KCS.Name);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["nameShape"][0], kcom, "nameShape", _KCS.NameShape);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["nameY"][0], kcom, "nameY", _KCS.NameY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["nameSize"][0], kcom, "nameSize", _KCS.NameSize);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["backNumberY"][0], kcom, "backNumberY", _KCS.BackNumberY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["backNumberSize"][0], kcom, "backNumberSize", _KCS.BackNumberSize);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["backNumberSpacing"][0], kcom, "backNumberSpacing", _KCS.BackNumberSpacing);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["chestNumberX"][0], kcom, "chestNumberX", _KCS.ChestNumberX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["chestNumberY"][0], kcom, "chestNumberY", _KCS.ChestNumberY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["chestNumberSize"][0], kcom, "chestNumberSize", _KCS.ChestNumberSize);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shortsModel"][0], kcom, "shortsModel", _KCS.ShortsModel);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shortsNumberSide"][0], kcom, "shortsNumberSide", _KCS.ShortsNumberSide);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shortsNumberX"][0], kcom, "shortsNumberX", _KCS.ShortsNumberX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shortsNumberY"][0], kcom, "shortsNumberY", _KCS.ShortsNumberY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["shortsNumberSize"][0], kcom, "shortsNumberSize", _KCS.ShortsNumberSize);
            // The five file names occupy consecutive 16-byte slots from 0x28 to 0x77.
            kitKonfig = EncodeStringValue(kitKonfig, (int)kcom["kitFile"][0], kcom, "kitFile", _KCS.KitFile);
            kitKonfig = EncodeStringValue(kitKonfig, (int)kcom["backNumbersFile"][0], kcom, "backNumbersFile", _KCS.BackNumbersFile);
            kitKonfig = EncodeStringValue(kitKonfig, (int)kcom["chestNumbersFile"][0], kcom, "chestNumbersFile", _KCS.ChestNumbersFile);
            kitKonfig = EncodeStringValue(kitKonfig, (int)kcom["legNumbersFile"][0], kcom, "legNumbersFile", _KCS.LegNumbersFile);
            kitKonfig = EncodeStringValue(kitKonfig, (int)kcom["nameFontFile"][0], kcom, "nameFontFile", _KCS.NameFontFile);
            // Colours are three raw bytes each, R then G then B, at 0x04, 0x07, 0x0A, 0x0D and
            // 0x10; alpha is not stored.
            kitKonfig = EncodeRGBColorValue(kitKonfig, (int)kcom["shirtColor1"][0], kcom, "shirtColor1", _KCS.ShirtColor1);
            kitKonfig = EncodeRGBColorValue(kitKonfig, (int)kcom["shirtColor2"][0], kcom, "shirtColor2", _KCS.ShirtColor2);
            kitKonfig = EncodeRGBColorValue(kitKonfig, (int)kcom["undershirtColor"][0], kcom, "undershirtColor", _KCS.UndershirtColor);
            kitKonfig = EncodeRGBColorValue(kitKonfig, (int)kcom["shortsColor"][0], kcom, "shortsColor", _KCS.ShortsColor);
            kitKonfig = EncodeRGBColorValue(kitKonfig, (int)kcom["socksColor"][0], kcom, "socksColor", _KCS.SocksColor);
            // The eight SBP fields are bit fields packed into bytes 0x1E–0x23. Several share a
            // byte with each other or with name, so only each field's own bits are replaced.
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_RightShortX"][0], kcom, "sbp_RightShortX", _KCS.SBP_RightShortX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_RightShortY"][0], kcom, "sbp_RightShortY", _KCS.SBP_RightShortY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_RightLongX"][0], kcom, "sbp_RightLongX", _KCS.SBP_RightLongX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_RightLongY"][0], kcom, "sbp_RightLongY", _KCS.SBP_RightLongY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_LeftShortX"][0], kcom, "sbp_LeftShortX", _KCS.SBP_LeftShortX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_LeftShortY"][0], kcom, "sbp_LeftShortY", _KCS.SBP_LeftShortY);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_LeftLongX"][0], kcom, "sbp_LeftLongX", _KCS.SBP_LeftLongX);
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["sbp_LeftLongY"][0], kcom, "sbp_LeftLongY", _KCS.SBP_LeftLongY);
            // longSleevesType is a whole byte, so its 0x3E or 0xBB key is stored as is.
            kitKonfig = EncodeByteValue(kitKonfig, (int)kcom["longSleevesType"][0], kcom, "longSleevesType", _KCS.LongSleevesType);

            // FileMode.Create truncates the existing file, so the buffer written here must already
            // hold every byte the file should keep.
            using (FileStream binFileStream = new FileStream(BinFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                binFileStream.Write(kitKonfig, 0, kitKonfig.Length);
            }
        }

        /// <summary>
        /// Copies R, G and B into three consecutive bytes at aStart; alpha is dropped, and kcom and
        /// key are not consulted.
        /// </summary>
        private byte[] EncodeRGBColorValue(byte[] aBytes, int aStart, SortedDictionary<string, object[]> kcom, string key, Color newColor)
        {
            byte[] colorValue = new byte[] { newColor.R, newColor.G, newColor.B };
            Buffer.BlockCopy(colorValue, 0, aBytes, aStart, 3);
            return aBytes;
        }

        /// <summary>
        /// Pads the text to 16 characters with NULs and copies exactly 16 bytes. A longer name is
        /// cut to its first 16 characters, and a shorter one is followed by zero bytes; for
        /// example, "abc" becomes a, b, c and 13 zeros. ASCII encoding turns any character outside
        /// ASCII into '?'.
        /// </summary>
        private byte[] EncodeStringValue(byte[] aBytes, int aStart, SortedDictionary<string, object[]> kcom, string key, string newText)
        {
            byte[] stringValue = Encoding.ASCII.GetBytes(newText.PadRight(16, '\0'));
            Buffer.BlockCopy(stringValue, 0, aBytes, aStart, 16);
            return aBytes;
        }

        /// <summary>
        /// Writes newVal into the field described by kcom[key]: 1 or 2 bytes, plus a bit range
        /// given by start and end bit, or -1/-1 for the whole byte or word. For bit fields it
        /// clears the field's bits and ORs in the shifted value, leaving the other bits untouched.
        /// newVal is not masked, so it must fit in end − start + 1 bits; the combo box ranges keep
        /// it there. Any other length leaves aBytes unchanged.
        /// </summary>
        private byte[] EncodeByteValue(byte[] aBytes, int aStart, SortedDictionary<string, object[]> kcom, string key, byte newVal)
        {
            // Elements 1 to 3 of the map entry give the byte count, first bit and last bit;
            // element 0, the offset, arrives as aStart.
            int KITCONFIGVALLEN = (int)kcom[key][1];
            int KITCONFIGVALSTART = (int)kcom[key][2];
            int KITCONFIGVALEND = (int)kcom[key][3];

            if (KITCONFIGVALLEN == 1)
            {
                if (KITCONFIGVALSTART == -1 && KITCONFIGVALEND == -1)
                {
                    // Whole-byte field such as shirtModel or collar: the byte is simply replaced.
                    aBytes[aStart] = newVal;
                }
                else
                {
                    // Subtraction binds tighter than shift, and shift tighter than ^, so (2^len −
                    // 1) << start is built first and XOR with 255 inverts it within the byte.
                    // Example, tightKit (bits 7..7 of 0x1B): bitLength 1, mask 1 << 7 = 128,
                    // clearByte 128 ^ 255 = 127. Writing 1 gives (b & 127) | 128, leaving bits
                    // 0–3, where chestNumberSize lives, as they were.
                    int bitLength = KITCONFIGVALEND - KITCONFIGVALSTART + 1;
                    int clearByte = (int)Math.Pow(2, bitLength) - 1 << KITCONFIGVALSTART ^ 255;
                    // The shift moves the value into place. For example, chestNumberX (bits 4..7
                    // of 0x1A) written as 9 gives 9 << 4 = 0x90, ORed into a byte whose high
                    // nibble was cleared by clearByte 15.
                    aBytes[aStart] = (byte)((aBytes[aStart] & clearByte) | (newVal << KITCONFIGVALSTART));
                }
            }
            else if (KITCONFIGVALLEN == 2)
            {
                if (KITCONFIGVALSTART == -1 && KITCONFIGVALEND == -1)
                {
                    // A whole-word field stores newVal as a 16-bit value through BitConverter,
                    // which uses the machine's byte order (little-endian on x86 and x64); the high
                    // byte is zero because newVal is a byte.
                    byte[] newByte = BitConverter.GetBytes((UInt16)newVal);
                    Buffer.BlockCopy(newByte, 0, aBytes, aStart, 2);
                }
                else
                {
                    // Example, nameY (0x1C, bits 4..8): bitLength 5, mask 31 << 4 = 496 (0x01F0),
                    // clearWord 496 ^ 65535 = 65039 (0xFE0F). Writing 17 onto an existing word
                    // 0xFFFF gives (0xFFFF & 0xFE0F) | 0x0110 = 0xFF1F, stored as bytes 0x1F, 0xFF
                    // on a little-endian machine. This is how a field spans two bytes; bit 8 here
                    // is bit 0 of 0x1D.
                    int bitLength = KITCONFIGVALEND - KITCONFIGVALSTART + 1;
                    int clearWord = (int)Math.Pow(2, bitLength) - 1 << KITCONFIGVALSTART ^ 65535;
                    // The current two bytes are read first so that bits outside the field, which
                    // belong to neighbouring fields in either byte, survive the write.
                    UInt16 existingWord = BitConverter.ToUInt16(aBytes, aStart);
                    byte[] newByte = BitConverter.GetBytes((UInt16)((existingWord & clearWord) | (newVal << KITCONFIGVALSTART)));
                    Buffer.BlockCopy(newByte, 0, aBytes, aStart, 2);
                }
            }
            return aBytes;
        }

        /// <summary>
        /// Copies every control's current value into KCS and returns that same instance. Every
        /// value is parsed as a byte, so keys must lie in 0–255; 0xBB = 187 fits. Each combo box
        /// and colour picker needs a selection, because a null SelectedValue, SelectedItem or
        /// SelectedColor is dereferenced or unboxed directly. That throws before any file is
        /// touched.
        /// </summary>
        private KitConfigStruct GetKitConfigFormFields()
        {
            // Return as a struct
            KitConfigStruct _KCS = this.KCS;
            
            _KCS.ShirtModel = byte.Parse(cbShirtModel.SelectedValue.ToString());
            _KCS.Collar = byte.Parse(cbCollar.SelectedValue.ToString());
            _KCS.TightKit = byte.Parse(cbTightKit.SelectedValue.ToString());
            _KCS.ShirtPattern = byte.Parse(cbShirtPattern.SelectedValue.ToString());
            _KCS.WinterCollar = byte.Parse(cbWinterCollar.SelectedValue.ToString());
            // For boxes bound to string-labelled lists, the Key of the selected pair is read from
            // SelectedItem instead of SelectedValue; with SelectedValuePath set to Key, both give
            // the same number.
            _KCS.Name = byte.Parse(((KeyValuePair<int, string>)cbName.SelectedItem).Key.ToString());
            _KCS.NameShape = byte.Parse(((KeyValuePair<int, string>)cbNameShape.SelectedItem).Key.ToString());
            _KCS.NameY = byte.Parse(cbNameY.SelectedValue.ToString());
            _KCS.NameSize = byte.Parse(cbNameSize.SelectedValue.ToString());
            _KCS.BackNumberY = byte.Parse(cbBackNumberY.SelectedValue.ToString());
            _KCS.BackNumberSize = byte.Parse(cbBackNumberSize.SelectedValue.ToString());
            _KCS.BackNumberSpacing = byte.Parse(cbBackNumberSpacing.SelectedValue.ToString());
            _KCS.ChestNumberX = byte.Parse(cbChestNumberX.SelectedValue.ToString());
            _KCS.ChestNumberY = byte.Parse(cbChestNumberY.SelectedValue.ToString());
            _KCS.ChestNumberSize = byte.Parse(cbChestNumberSize.SelectedValue.ToString());
            _KCS.ShortsModel = byte.Parse(cbShortsModel.SelectedValue.ToString());
            _KCS.ShortsNumberSide = byte.Parse(((KeyValuePair<int, string>)cbShortsNumberSide.SelectedItem).Key.ToString());
            _KCS.ShortsNumberX = byte.Parse(cbShortsNumberX.SelectedValue.ToString());
            _KCS.ShortsNumberY = byte.Parse(cbShortsNumberY.SelectedValue.ToString());
            _KCS.ShortsNumberSize = byte.Parse(cbShortsNumberSize.SelectedValue.ToString());
            // File names are taken as typed; EncodeStringValue later limits them to 16 ASCII
            // bytes.
            _KCS.KitFile = txtKitFile.Text;
            _KCS.BackNumbersFile = txtBackNumbersFile.Text;
            _KCS.ChestNumbersFile = txtChestNumbersFile.Text;
            _KCS.LegNumbersFile = txtLegNumbersFile.Text;
            _KCS.NameFontFile = txtNameFontFile.Text;
            // SelectedColor is nullable; the cast takes the picked colour including its alpha,
            // though only R, G and B are written later.
            _KCS.ShirtColor1 = (Color)cpShirtColor1.SelectedColor;
            _KCS.ShirtColor2 = (Color)cpShirtColor2.SelectedColor;
            _KCS.UndershirtColor = (Color)cpUndershirtColor.SelectedColor;
            _KCS.ShortsColor = (Color)cpShortsColor.SelectedColor;
            _KCS.SocksColor = (Color)cpSocksColor.SelectedColor;
            _KCS.SBP_RightShortX = byte.Parse(cbSBP_RightShortX.SelectedValue.ToString());
            _KCS.SBP_RightShortY = byte.Parse(cbSBP_RightShortY.SelectedValue.ToString());
            _KCS.SBP_RightLongX = byte.Parse(cbSBP_RightLongX.SelectedValue.ToString());
            _KCS.SBP_RightLongY = byte.Parse(cbSBP_RightLongY.SelectedValue.ToString());
            _KCS.SBP_LeftShortX = byte.Parse(cbSBP_LeftShortX.SelectedValue.ToString());
            _KCS.SBP_LeftShortY = byte.Parse(cbSBP_LeftShortY.SelectedValue.ToString());
            _KCS.SBP_LeftLongX = byte.Parse(cbSBP_LeftLongX.SelectedValue.ToString());
            _KCS.SBP_LeftLongY = byte.Parse(cbSBP_LeftLongY.SelectedValue.ToString());
            _KCS.LongSleevesType = byte.Parse(((KeyValuePair<int,string>)cbLongSleevesType.SelectedItem).Key.ToString());
            return _KCS;
        }

        /// <summary>
        /// Binds each combo box to the choice list in element 4 of its map entry, storing Key as
        /// the value and showing Value as text. Only then does it select the values held in KCS,
        /// because SelectedValue can match an item only once ItemsSource is set. When
        /// ReadKitConfigFile first calls this, initialPopulation is still true, so the changes made
        /// here are not recorded as edits.
        /// </summary>
        private void SetKitConfigFormFields()
        {
            KitConfigStruct _KCS = this.KCS;
            var kcom = KitConfigOffsetMap;

            // The cast must match how the map built the list: string-labelled dictionaries yield
            // KeyValuePair<int, string> and zipped ranges yield KeyValuePair<int, int>. These
            // generic structs are not variant, so a mismatch throws InvalidCastException.
            cbShirtModel.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["shirtModel"][4];
            cbShirtModel.SelectedValuePath = "Key";
            cbShirtModel.DisplayMemberPath = "Value";

            cbCollar.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["collar"][4];
            cbCollar.SelectedValuePath = "Key";
            cbCollar.DisplayMemberPath = "Value";

            cbTightKit.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["tightKit"][4];
            cbTightKit.SelectedValuePath = "Key";
            cbTightKit.DisplayMemberPath = "Value";

            cbShirtPattern.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["shirtPattern"][4];
            cbShirtPattern.SelectedValuePath = "Key";
            cbShirtPattern.DisplayMemberPath = "Value";

            cbWinterCollar.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["winterCollar"][4];
            cbWinterCollar.SelectedValuePath = "Key";
            cbWinterCollar.DisplayMemberPath = "Value";

            cbShortsModel.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["shortsModel"][4];
            cbShortsModel.SelectedValuePath = "Key";
            cbShortsModel.DisplayMemberPath = "Value";

            cbName.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["name"][4];
            cbName.SelectedValuePath = "Key";
            cbName.DisplayMemberPath = "Value";

            cbNameShape.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["nameShape"][4];
            cbNameShape.SelectedValuePath = "Key";
            cbNameShape.DisplayMemberPath = "Value";

            cbNameY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["nameY"][4];
            cbNameY.SelectedValuePath = "Key";
            cbNameY.DisplayMemberPath = "Value";

            cbNameSize.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["nameSize"][4];
            cbNameSize.SelectedValuePath = "Key";
            cbNameSize.DisplayMemberPath = "Value";

            cbBackNumberY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["backNumberY"][4];
            cbBackNumberY.SelectedValuePath = "Key";
            cbBackNumberY.DisplayMemberPath = "Value";

            cbBackNumberSize.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["backNumberSize"][4];
            cbBackNumberSize.SelectedValuePath = "Key";
            cbBackNumberSize.DisplayMemberPath = "Value";

            cbBackNumberSpacing.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["backNumberSpacing"][4];
            cbBackNumberSpacing.SelectedValuePath = "Key";
            cbBackNumberSpacing.DisplayMemberPath = "Value";

            cbChestNumberX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["chestNumberX"][4];
            cbChestNumberX.SelectedValuePath = "Key";
            cbChestNumberX.DisplayMemberPath = "Value";

            cbChestNumberY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["chestNumberY"][4];
            cbChestNumberY.SelectedValuePath = "Key";
            cbChestNumberY.DisplayMemberPath = "Value";

            cbChestNumberSize.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["chestNumberSize"][4];
            cbChestNumberSize.SelectedValuePath = "Key";
            cbChestNumberSize.DisplayMemberPath = "Value";

            cbShortsNumberSide.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["shortsNumberSide"][4];
            cbShortsNumberSide.SelectedValuePath = "Key";
            cbShortsNumberSide.DisplayMemberPath = "Value";

            cbShortsNumberX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["shortsNumberX"][4];
            cbShortsNumberX.SelectedValuePath = "Key";
            cbShortsNumberX.DisplayMemberPath = "Value";

            cbShortsNumberY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["shortsNumberY"][4];
            cbShortsNumberY.SelectedValuePath = "Key";
            cbShortsNumberY.DisplayMemberPath = "Value";

            cbShortsNumberSize.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["shortsNumberSize"][4];
            cbShortsNumberSize.SelectedValuePath = "Key";
            cbShortsNumberSize.DisplayMemberPath = "Value";

            // Element 4 of each string entry is an empty string, and each box is overwritten again
            // from KCS further down.
            txtKitFile.Text = (string)kcom["kitFile"][4];
            txtBackNumbersFile.Text = (string)kcom["backNumbersFile"][4];
            txtChestNumbersFile.Text = (string)kcom["chestNumbersFile"][4];
            txtLegNumbersFile.Text = (string)kcom["legNumbersFile"][4];
            txtNameFontFile.Text = (string)kcom["nameFontFile"][4];

            cbSBP_RightShortX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_RightShortX"][4];
            cbSBP_RightShortX.SelectedValuePath = "Key";
            cbSBP_RightShortX.DisplayMemberPath = "Value";

            cbSBP_RightShortY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_RightShortY"][4];
            cbSBP_RightShortY.SelectedValuePath = "Key";
            cbSBP_RightShortY.DisplayMemberPath = "Value";

            cbSBP_RightLongX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_RightLongX"][4];
            cbSBP_RightLongX.SelectedValuePath = "Key";
            cbSBP_RightLongX.DisplayMemberPath = "Value";

            cbSBP_RightLongY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_RightLongY"][4];
            cbSBP_RightLongY.SelectedValuePath = "Key";
            cbSBP_RightLongY.DisplayMemberPath = "Value";

            cbSBP_LeftShortX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_LeftShortX"][4];
            cbSBP_LeftShortX.SelectedValuePath = "Key";
            cbSBP_LeftShortX.DisplayMemberPath = "Value";

            cbSBP_LeftShortY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_LeftShortY"][4];
            cbSBP_LeftShortY.SelectedValuePath = "Key";
            cbSBP_LeftShortY.DisplayMemberPath = "Value";

            cbSBP_LeftLongX.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_LeftLongX"][4];
            cbSBP_LeftLongX.SelectedValuePath = "Key";
            cbSBP_LeftLongX.DisplayMemberPath = "Value";

            cbSBP_LeftLongY.ItemsSource = (IEnumerable<KeyValuePair<int, int>>)kcom["sbp_LeftLongY"][4];
            cbSBP_LeftLongY.SelectedValuePath = "Key";
            cbSBP_LeftLongY.DisplayMemberPath = "Value";

            cbLongSleevesType.ItemsSource = (IEnumerable<KeyValuePair<int, string>>)kcom["longSleevesType"][4];
            cbLongSleevesType.SelectedValuePath = "Key";
            cbLongSleevesType.DisplayMemberPath = "Value";

            // Select combobox item for the values held in the KitConfigStruct
            SelectComboValue(cbShirtModel, _KCS.ShirtModel);
            SelectComboValue(cbCollar, _KCS.Collar);
            SelectComboValue(cbTightKit, _KCS.TightKit);
            SelectComboValue(cbShirtPattern, _KCS.ShirtPattern);
            SelectComboValue(cbWinterCollar, _KCS.WinterCollar);
            SelectComboValue(cbShortsModel, _KCS.ShortsModel);
            SelectComboValue(cbName, _KCS.Name);
            SelectComboValue(cbNameShape, _KCS.NameShape);
            SelectComboValue(cbNameY, _KCS.NameY);
            SelectComboValue(cbNameSize, _KCS.NameSize);
            SelectComboValue(cbBackNumberY, _KCS.BackNumberY);
            SelectComboValue(cbBackNumberSize, _KCS.BackNumberSize);
            SelectComboValue(cbBackNumberSpacing, _KCS.BackNumberSpacing);
            SelectComboValue(cbChestNumberX, _KCS.ChestNumberX);
            SelectComboValue(cbChestNumberY, _KCS.ChestNumberY);
            SelectComboValue(cbChestNumberSize, _KCS.ChestNumberSize);
            SelectComboValue(cbShortsNumberSide, _KCS.ShortsNumberSide);
            SelectComboValue(cbShortsNumberX, _KCS.ShortsNumberX);
            SelectComboValue(cbShortsNumberY, _KCS.ShortsNumberY);
            SelectComboValue(cbShortsNumberSize, _KCS.ShortsNumberSize);
            // Strings and colours are assigned directly rather than matched against a list of
            // choices.
            txtKitFile.Text = _KCS.KitFile;
            txtBackNumbersFile.Text = _KCS.BackNumbersFile;
            txtChestNumbersFile.Text = _KCS.ChestNumbersFile;
            txtLegNumbersFile.Text = _KCS.LegNumbersFile;
            txtNameFontFile.Text = _KCS.NameFontFile;
            cpShirtColor1.SelectedColor = _KCS.ShirtColor1;
            cpShirtColor2.SelectedColor = _KCS.ShirtColor2;
            cpUndershirtColor.SelectedColor = _KCS.UndershirtColor;
            cpShortsColor.SelectedColor = _KCS.ShortsColor;
            cpSocksColor.SelectedColor = _KCS.SocksColor;
            SelectComboValue(cbSBP_RightShortX, _KCS.SBP_RightShortX);
            SelectComboValue(cbSBP_RightShortY, _KCS.SBP_RightShortY);
            SelectComboValue(cbSBP_RightLongX, _KCS.SBP_RightLongX);
            SelectComboValue(cbSBP_RightLongY, _KCS.SBP_RightLongY);
            SelectComboValue(cbSBP_LeftShortX, _KCS.SBP_LeftShortX);
            SelectComboValue(cbSBP_LeftShortY, _KCS.SBP_LeftShortY);
            SelectComboValue(cbSBP_LeftLongX, _KCS.SBP_LeftLongX);
            SelectComboValue(cbSBP_LeftLongY, _KCS.SBP_LeftLongY);
            SelectComboValue(cbLongSleevesType, _KCS.LongSleevesType);
        }

        /// <summary>
        /// Selects the item whose Key equals val; the code treats a null SelectedValue after the
        /// assignment as no match. In that case the combo box's visual parent, if it is a
        /// WrapPanel, turns red to flag a file value outside the list. For example, a shirtModel
        /// byte of 150 matches none of 144, 160 or 176, so that row is highlighted until
        /// Master_ComboBox_SelectionChanged sees an item chosen.
        /// </summary>
        private void SelectComboValue(ComboBox cb, int val)
        {
            cb.SelectedValue = val;
            if (cb.SelectedValue == null)
            {
                // Only a direct WrapPanel parent is coloured; a combo box in any other container
                // gets no highlight.
                UIElement uie = VisualTreeHelper.GetParent(cb) as UIElement;
                if (uie is WrapPanel)
                {
                    (uie as WrapPanel).Background = new SolidColorBrush(Color.FromRgb(237, 67, 55));
                }
            }
        }

        /// <summary>
        /// Loads the file, then decodes every mapped field into KCS by slicing out its bytes and
        /// passing them to the decoder for its type. It then fills the form and clears
        /// initialPopulation so that later edits count; until this call completes, the change
        /// handlers never set changesMade.
        /// </summary>
        public void ReadKitConfigFile()
        {
            KitConfigStruct _KCS = this.KCS;
            // 120 bytes covers every mapped field, the last being nameFontFile at 0x68–0x77.
            byte[] kitKonfig = new byte[120];

            using (FileStream binFileStream = new FileStream(BinFilePath, FileMode.Open))
            {
                binFileStream.Read(kitKonfig, 0, (int)binFileStream.Length);
            }

            var kcom = KitConfigOffsetMap;
            // Each slice is as long as the field's byte count in element 1. A two-byte bit field
            // such as nameY therefore arrives as a two-byte array, and its bit range is applied to
            // the whole word.
            _KCS.ShirtModel = DecodeByteValue(Slice(kitKonfig, (int)kcom["shirtModel"][0], (int)kcom["shirtModel"][1]), kcom, "shirtModel");
            _KCS.Collar = DecodeByteValue(Slice(kitKonfig, (int)kcom["collar"][0], (int)kcom["collar"][1]), kcom, "collar");
            _KCS.TightKit = DecodeByteValue(Slice(kitKonfig, (int)kcom["tightKit"][0], (int)kcom["tightKit"][1]), kcom, "tightKit");
            _KCS.ShirtPattern = DecodeByteValue(Slice(kitKonfig, (int)kcom["shirtPattern"][0], (int)kcom["shirtPattern"][1]), kcom, "shirtPattern");
            _KCS.WinterCollar = DecodeByteValue(Slice(kitKonfig, (int)kcom["winterCollar"][0], (int)kcom["winterCollar"][1]), kcom, "winterCollar");
            _KCS.ShortsModel = DecodeByteValue(Slice(kitKonfig, (int)kcom["shortsModel"][0], (int)kcom["shortsModel"][1]), kcom, "shortsModel");
            _KCS.Name = DecodeByteValue(Slice(kitKonfig, (int)kcom["name"][0], (int)kcom["name"][1]), kcom, "name");
            _KCS.NameShape = DecodeByteValue(Slice(kitKonfig, (int)kcom["nameShape"][0], (int)kcom["nameShape"][1]), kcom, "nameShape");
            _KCS.NameY = DecodeByteValue(Slice(kitKonfig, (int)kcom["nameY"][0], (int)kcom["nameY"][1]), kcom, "nameY");
            _KCS.NameSize = DecodeByteValue(Slice(kitKonfig, (int)kcom["nameSize"][0], (int)kcom["nameSize"][1]), kcom, "nameSize");
            _KCS.BackNumberY = DecodeByteValue(Slice(kitKonfig, (int)kcom["backNumberY"][0], (int)kcom["backNumberY"][1]), kcom, "backNumberY");
            _KCS.BackNumberSize = DecodeByteValue(Slice(kitKonfig, (int)kcom["backNumberSize"][0], (int)kcom["backNumberSize"][1]), kcom, "backNumberSize");
            _KCS.BackNumberSpacing = DecodeByteValue(Slice(kitKonfig, (int)kcom["backNumberSpacing"][0], (int)kcom["backNumberSpacing"][1]), kcom, "backNumberSpacing");
            _KCS.ChestNumberX = DecodeByteValue(Slice(kitKonfig, (int)kcom["chestNumberX"][0], (int)kcom["chestNumberX"][1]), kcom, "chestNumberX");
            _KCS.ChestNumberY = DecodeByteValue(Slice(kitKonfig, (int)kcom["chestNumberY"][0], (int)kcom["chestNumberY"][1]), kcom, "chestNumberY");
            _KCS.ChestNumberSize = DecodeByteValue(Slice(kitKonfig, (int)kcom["chestNumberSize"][0], (int)kcom["chestNumberSize"][1]), kcom, "chestNumberSize");
            _KCS.ShortsNumberSide = DecodeByteValue(Slice(kitKonfig, (int)kcom["shortsNumberSide"][0], (int)kcom["shortsNumberSide"][1]), kcom, "shortsNumberSide");
            _KCS.ShortsNumberX = DecodeByteValue(Slice(kitKonfig, (int)kcom["shortsNumberX"][0], (int)kcom["shortsNumberX"][1]), kcom, "shortsNumberX");
            _KCS.ShortsNumberY = DecodeByteValue(Slice(kitKonfig, (int)kcom["shortsNumberY"][0], (int)kcom["shortsNumberY"][1]), kcom, "shortsNumberY");
            _KCS.ShortsNumberSize = DecodeByteValue(Slice(kitKonfig, (int)kcom["shortsNumberSize"][0], (int)kcom["shortsNumberSize"][1]), kcom, "shortsNumberSize");
            // String fields come back with their trailing NUL padding removed.
            _KCS.KitFile = DecodeStringValue(Slice(kitKonfig, (int)kcom["kitFile"][0], (int)kcom["kitFile"][1]), kcom, "kitFile");
            _KCS.BackNumbersFile = DecodeStringValue(Slice(kitKonfig, (int)kcom["backNumbersFile"][0], (int)kcom["backNumbersFile"][1]), kcom, "backNumbersFile");
            _KCS.ChestNumbersFile = DecodeStringValue(Slice(kitKonfig, (int)kcom["chestNumbersFile"][0], (int)kcom["chestNumbersFile"][1]), kcom, "chestNumbersFile");
            _KCS.LegNumbersFile = DecodeStringValue(Slice(kitKonfig, (int)kcom["legNumbersFile"][0], (int)kcom["legNumbersFile"][1]), kcom, "legNumbersFile");
            _KCS.NameFontFile = DecodeStringValue(Slice(kitKonfig, (int)kcom["nameFontFile"][0], (int)kcom["nameFontFile"][1]), kcom, "nameFontFile");
            _KCS.ShirtColor1 = DecodeRGBColorValue(Slice(kitKonfig, (int)kcom["shirtColor1"][0], (int)kcom["shirtColor1"][1]), kcom, "shirtColor1");
            _KCS.ShirtColor2 = DecodeRGBColorValue(Slice(kitKonfig, (int)kcom["shirtColor2"][0], (int)kcom["shirtColor2"][1]), kcom, "shirtColor2");
            _KCS.UndershirtColor = DecodeRGBColorValue(Slice(kitKonfig, (int)kcom["undershirtColor"][0], (int)kcom["undershirtColor"][1]), kcom, "undershirtColor");
            _KCS.ShortsColor = DecodeRGBColorValue(Slice(kitKonfig, (int)kcom["shortsColor"][0], (int)kcom["shortsColor"][1]), kcom, "shortsColor");
            _KCS.SocksColor = DecodeRGBColorValue(Slice(kitKonfig, (int)kcom["socksColor"][0], (int)kcom["socksColor"][1]), kcom, "socksColor");
            _KCS.SBP_RightShortX = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_RightShortX"][0], (int)kcom["sbp_RightShortX"][1]), kcom, "sbp_RightShortX");
            _KCS.SBP_RightShortY = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_RightShortY"][0], (int)kcom["sbp_RightShortY"][1]), kcom, "sbp_RightShortY");
            _KCS.SBP_RightLongX = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_RightLongX"][0], (int)kcom["sbp_RightLongX"][1]), kcom, "sbp_RightLongX");
            _KCS.SBP_RightLongY = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_RightLongY"][0], (int)kcom["sbp_RightLongY"][1]), kcom, "sbp_RightLongY");
            _KCS.SBP_LeftShortX = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_LeftShortX"][0], (int)kcom["sbp_LeftShortX"][1]), kcom, "sbp_LeftShortX");
            _KCS.SBP_LeftShortY = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_LeftShortY"][0], (int)kcom["sbp_LeftShortY"][1]), kcom, "sbp_LeftShortY");
            _KCS.SBP_LeftLongX = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_LeftLongX"][0], (int)kcom["sbp_LeftLongX"][1]), kcom, "sbp_LeftLongX");
            _KCS.SBP_LeftLongY = DecodeByteValue(Slice(kitKonfig, (int)kcom["sbp_LeftLongY"][0], (int)kcom["sbp_LeftLongY"][1]), kcom, "sbp_LeftLongY");
            _KCS.LongSleevesType = DecodeByteValue(Slice(kitKonfig, (int)kcom["longSleevesType"][0], (int)kcom["longSleevesType"][1]), kcom, "longSleevesType");

            // Must follow the decoding above, since it reads its values from KCS.
            SetKitConfigFormFields();

            // Cleared only after the form is filled, so every change made in code above is ignored
            // by the change handlers.
            initialPopulation = false;
        }

        /// <summary>
        /// Builds an opaque colour from the first three bytes as R, G and B. A map length other
        /// than 3 returns default(Color), which is transparent black.
        /// </summary>
        internal static Color DecodeRGBColorValue(byte[] aBytes, SortedDictionary<string, object[]> kcom, string key)
        {
            Color col = new Color();
            int KITCONFIGVALLEN = (int)kcom[key][1];
            
            if (KITCONFIGVALLEN == 3)
            {
                // Alpha is not in the file, so decoded colours are fully opaque;
                // EncodeRGBColorValue drops alpha again on save.
                col.A = 0xFF;
                col.R = aBytes[0];
                col.G = aBytes[1];
                col.B = aBytes[2];
            }
            return col;
        }

        /// <summary>
        /// Decodes the 16-byte slot as ASCII and strips trailing NULs, so a name written by
        /// EncodeStringValue reads back the same unless it was cut to 16 characters. A NUL followed
        /// by other bytes stays in the string. Any map length other than 16 yields an empty string.
        /// </summary>
        private string DecodeStringValue(byte[] aBytes, SortedDictionary<string, object[]> kcom, string key)
        {
            string sValue = "";
            int KITCONFIGVALLEN = (int)kcom[key][1];
            
            if (KITCONFIGVALLEN == 16)
            {
                sValue = Encoding.ASCII.GetString(aBytes, 0, KITCONFIGVALLEN).TrimEnd('\0');
            }
            return sValue;
        }

        /// <summary>
        /// Reverses EncodeByteValue: it reads the whole byte or word when start and end bit are -1,
        /// and otherwise masks the bit range and shifts it down to bit 0. The result is cast to
        /// byte, so only the low 8 bits of a wider value survive. Any map length other than 1 or 2
        /// returns 0.
        /// </summary>
        internal static byte DecodeByteValue(byte[] aBytes, SortedDictionary<string, object[]> kcom, string key)
        {
            int iByteValue = 0;
            int KITCONFIGVALLEN = (int)kcom[key][1];
            int KITCONFIGVALSTART = (int)kcom[key][2];
            int KITCONFIGVALEND = (int)kcom[key][3];

            if (KITCONFIGVALLEN == 1)
            {
                if (KITCONFIGVALSTART == -1 && KITCONFIGVALEND == -1)
                {
                    // Whole byte read directly; for example, a stored 0xA0 gives 160.
                    iByteValue = aBytes[0];
                }
                else
                {
                    // Example, shirtPattern (0x24, bits 5..7): bitLength 3, mask 7 << 5 = 224, so
                    // a stored byte of 0xA0 (160) gives (160 & 224) >> 5 = 5.
                    int bitLength = KITCONFIGVALEND - KITCONFIGVALSTART + 1;
                    int valueMask = (int)Math.Pow(2, bitLength) - 1 << KITCONFIGVALSTART;
                    iByteValue = (aBytes[0] & valueMask) >> KITCONFIGVALSTART;
                }
            }
            else if (KITCONFIGVALLEN == 2)
            {
                if (KITCONFIGVALSTART == -1 && KITCONFIGVALEND == -1)
                {
                    // Whole word in machine byte order; a value above 255 loses its high byte in
                    // the final cast.
                    iByteValue = BitConverter.ToUInt16(aBytes, 0);
                }
                else
                {
                    // Example, sbp_LeftShortY (0x1E–0x1F, bits 6..10): bytes 0xC0, 0x07 read as
                    // the word 0x07C0 = 1984 on a little-endian machine. The mask is 31 << 6 =
                    // 1984, so the value is 1984 >> 6 = 31, the top of its 0–31 list. Bits 6–7
                    // come from 0x1E and bits 8–10 from 0x1F.
                    UInt16 existingWord = BitConverter.ToUInt16(aBytes, 0);
                    int bitLength = KITCONFIGVALEND - KITCONFIGVALSTART + 1;
                    int valueMask = (int)Math.Pow(2, bitLength) - 1 << KITCONFIGVALSTART;
                    iByteValue = (existingWord & valueMask) >> KITCONFIGVALSTART;
                }
            }

            return (byte)iByteValue;
        }

        /// <summary>
        /// Replaces the first run of three or more digits in each non-empty file-name field with
        /// TeamID padded to four digits. For example, TeamID 42 turns "kit123a" into "kit0042a". A
        /// run of five digits is replaced whole, and fields without such a run are left alone.
        /// </summary>
        private void btnFixTeamId_Click(object sender, RoutedEventArgs e)
        {
            // Requires at least three consecutive digits, so shorter numbers in a file name are
            // not treated as a team ID.
            Regex reTeamID = new Regex(@"[0-9]{3,}");
            // PadLeft only widens: 7 becomes "0007", while 12345 stays "12345".
            string teamIDString = TeamID.ToString().PadLeft(4, '0');

            if (txtKitFile.Text.Length > 0 && reTeamID.IsMatch(txtKitFile.Text)) 
            {
                // The count of 1 limits each field to its first match; any later digit runs stay
                // as they are.
                txtKitFile.Text = reTeamID.Replace(txtKitFile.Text, teamIDString, 1);
            }

            if (txtBackNumbersFile.Text.Length > 0 && reTeamID.IsMatch(txtBackNumbersFile.Text))
            { 
                txtBackNumbersFile.Text = reTeamID.Replace(txtBackNumbersFile.Text, teamIDString, 1);
            }

            if (txtChestNumbersFile.Text.Length > 0 && reTeamID.IsMatch(txtChestNumbersFile.Text)) 
            {
                txtChestNumbersFile.Text = reTeamID.Replace(txtChestNumbersFile.Text, teamIDString, 1);
            }

            if (txtLegNumbersFile.Text.Length > 0 && reTeamID.IsMatch(txtLegNumbersFile.Text)) 
            {
                txtLegNumbersFile.Text = reTeamID.Replace(txtLegNumbersFile.Text, teamIDString, 1);
            }

            if (txtNameFontFile.Text.Length > 0 && reTeamID.IsMatch(txtNameFontFile.Text)) 
            {
                txtNameFontFile.Text = reTeamID.Replace(txtNameFontFile.Text, teamIDString, 1);
            }
        }

        /// <summary>
        /// Records a change only after population and only if the colour really differs. Null
        /// versus a colour counts, as does a difference in any channel including alpha, while
        /// re-picking the same colour leaves changesMade untouched. It also enables btnSave
        /// directly, alongside the command's CanExecute.
        /// </summary>
        private void Master_ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            if (!initialPopulation)
            {
                Color? oldValue = e.OldValue;
                Color? newValue = e.NewValue;
                // Spelled out so that two nulls count as equal and a null is never compared by
                // value.
                if ((oldValue.HasValue != newValue.HasValue) || (oldValue.HasValue && oldValue.GetValueOrDefault() != newValue.GetValueOrDefault()))
                {
                    changesMade = true;
                    btnSave.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Any text change after population counts as an edit, without comparing old and new text.
        /// Events whose source is an Xceed ColorPicker are skipped, so colour changes are judged
        /// only by Master_ColorPicker_SelectedColorChanged.
        /// </summary>
        private void Master_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            DependencyObject dobj = (DependencyObject)e.Source;
            if (!(dobj is Xceed.Wpf.Toolkit.ColorPicker) && !initialPopulation)
            {
                changesMade = true;
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any selection change after population counts as an edit. The background reset runs even
        /// during population: when a combo box gains an item, its WrapPanel parent returns to the
        /// window colour, undoing the red mark from SelectComboValue.
        /// </summary>
        private void Master_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!initialPopulation)
            {
                changesMade = true;
                btnSave.IsEnabled = true;
            }

            DependencyObject dobj = (DependencyObject)e.Source;
            // A change that only removes items returns here, so a box whose selection was cleared
            // keeps its red mark.
            if (e.AddedItems.Count == 0) { return; }
            if (dobj is ComboBox)
            {
                UIElement uie = VisualTreeHelper.GetParent(dobj) as UIElement;
                if (uie is WrapPanel)
                {
                    (uie as WrapPanel).Background = SystemColors.WindowBrush;
                }
            }
        }

        /// <summary>
        /// Choosing shirt model key 176, listed as "176 (Legacy)", forces tight kit to 0, shown as
        /// Off, and disables that box. Any other model re-enables the box without changing its
        /// value. The cast relies on the shirtModel list holding KeyValuePair&lt;int, string&gt;
        /// items.
        /// </summary>
        private void cbShirtModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (((KeyValuePair<int, string>)e.AddedItems[0]).Key == 176)
                {
                    // The value is forced to 0 before disabling, so a later save writes tight kit
                    // off for this model.
                    cbTightKit.SelectedValue = 0;
                    cbTightKit.IsEnabled = false;
                }
                else
                {
                    cbTightKit.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Key 1 is the Off entry of the name list, so it disables cbNameShape, cbNameSize and
        /// cbNameY. Their values are kept, and GetKitConfigFormFields still reads and saves them.
        /// </summary>
        private void cbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (((KeyValuePair<int, string>)e.AddedItems[0]).Key == 1)
                {
                    cbNameShape.IsEnabled = false;
                    cbNameSize.IsEnabled = false;
                    cbNameY.IsEnabled = false;
                }
                else
                {
                    cbNameShape.IsEnabled = true;
                    cbNameSize.IsEnabled = true;
                    cbNameY.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Key 187 is 0xBB, the "Only Undershirt" entry of the long-sleeves list. It disables the
        /// four long-sleeve SBP boxes while keeping their values; the 0x3E entry re-enables them.
        /// </summary>
        private void cbLongSleevesType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (((KeyValuePair<int, string>)e.AddedItems[0]).Key == 187)
                {
                    cbSBP_RightLongX.IsEnabled = false;
                    cbSBP_RightLongY.IsEnabled = false;
                    cbSBP_LeftLongX.IsEnabled = false;
                    cbSBP_LeftLongY.IsEnabled = false;
                }
                else
                {
                    cbSBP_RightLongX.IsEnabled = true;
                    cbSBP_RightLongY.IsEnabled = true;
                    cbSBP_LeftLongX.IsEnabled = true;
                    cbSBP_LeftLongY.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Holds one decoded kit configuration with one property per map key: bytes for numeric and
        /// bit fields, strings for the 16-byte file names, and Colors for the RGB triples. Because
        /// it is a class, every variable assigned from KCS shares one instance.
        /// </summary>
        public class KitConfigStruct
        {
            public byte ShirtModel { get; set; }
            public byte Collar { get; set; }
            public byte TightKit { get; set; }
            public byte ShirtPattern { get; set; }
            public byte WinterCollar { get; set; }
            public byte ShortsModel { get; set; }
            public byte Name { get; set; }
            public byte NameShape { get; set; }
            public byte NameY { get; set; }
            public byte NameSize { get; set; }
            public byte BackNumberY { get; set; }
            public byte BackNumberSize { get; set; }
            public byte BackNumberSpacing { get; set; }
            public byte ChestNumberX { get; set; }
            public byte ChestNumberY { get; set; }
            public byte ChestNumberSize { get; set; }
            public byte ShortsNumberSide { get; set; }
            public byte ShortsNumberX { get; set; }
            public byte ShortsNumberY { get; set; }
            public byte ShortsNumberSize { get; set; }
            public string KitFile { get; set; }
            public string BackNumbersFile { get; set; }
            public string ChestNumbersFile { get; set; }
            public string LegNumbersFile { get; set; }
            public string NameFontFile { get; set; }
            public Color ShirtColor1 { get; set; }
            public Color ShirtColor2 { get; set; }
            public Color UndershirtColor { get; set; }
            public Color ShortsColor { get; set; }
            public Color SocksColor { get; set; }
            public byte SBP_RightShortX { get; set; }
            public byte SBP_RightShortY { get; set; }
            public byte SBP_RightLongX { get; set; }
            public byte SBP_RightLongY { get; set; }
            public byte SBP_LeftShortX { get; set; }
            public byte SBP_LeftShortY { get; set; }
            public byte SBP_LeftLongX { get; set; }
            public byte SBP_LeftLongY { get; set; }
            public byte LongSleevesType { get; set; }

            /// <summary>
            /// Leaves every property at its default: zero bytes, null strings and transparent black
            /// colours.
            /// </summary>
            public KitConfigStruct() { }

            /// <summary>
            /// Takes element 0 of each entry and unboxes it to the property's type, so each entry's
            /// first element must be a boxed byte, string or Color of exactly that type. A boxed
            /// int, for instance, cannot be unboxed as byte and throws InvalidCastException.
            /// </summary>
            public KitConfigStruct(SortedDictionary<string, object[]> kitConfigStruct)
            {
                this.ShirtModel = (byte)kitConfigStruct["shirtModel"][0];
                this.Collar = (byte)kitConfigStruct["collar"][0];
                this.TightKit = (byte)kitConfigStruct["tightKit"][0];
                this.ShirtPattern = (byte)kitConfigStruct["shirtPattern"][0];
                this.WinterCollar = (byte)kitConfigStruct["winterCollar"][0];
                this.ShortsModel = (byte)kitConfigStruct["shortsModel"][0];
                this.Name = (byte)kitConfigStruct["name"][0];
                this.NameShape = (byte)kitConfigStruct["nameShape"][0];
                this.NameY = (byte)kitConfigStruct["nameY"][0];
                this.NameSize = (byte)kitConfigStruct["nameSize"][0];
                this.BackNumberY = (byte)kitConfigStruct["backNumberY"][0];
                this.BackNumberSize = (byte)kitConfigStruct["backNumberSize"][0];
                this.BackNumberSpacing = (byte)kitConfigStruct["backNumberSpacing"][0];
                this.ChestNumberX = (byte)kitConfigStruct["chestNumberX"][0];
                this.ChestNumberY = (byte)kitConfigStruct["chestNumberY"][0];
                this.ChestNumberSize = (byte)kitConfigStruct["chestNumberSize"][0];
                this.ShortsNumberSide = (byte)kitConfigStruct["shortsNumberSide"][0];
                this.ShortsNumberX = (byte)kitConfigStruct["shortsNumberX"][0];
                this.ShortsNumberY = (byte)kitConfigStruct["shortsNumberY"][0];
                this.ShortsNumberSize = (byte)kitConfigStruct["shortsNumberSize"][0];
                this.KitFile = (string)kitConfigStruct["kitFile"][0];
                this.BackNumbersFile = (string)kitConfigStruct["backNumbersFile"][0];
                this.ChestNumbersFile = (string)kitConfigStruct["chestNumbersFile"][0];
                this.LegNumbersFile = (string)kitConfigStruct["legNumbersFile"][0];
                this.NameFontFile = (string)kitConfigStruct["nameFontFile"][0];
                this.ShirtColor1 = (Color)kitConfigStruct["shirtColor1"][0];
                this.ShirtColor2 = (Color)kitConfigStruct["shirtColor2"][0];
                this.UndershirtColor = (Color)kitConfigStruct["undershirtColor"][0];
                this.ShortsColor = (Color)kitConfigStruct["shortsColor"][0];
                this.SocksColor = (Color)kitConfigStruct["socksColor"][0];
                this.SBP_RightShortX = (byte)kitConfigStruct["sbp_RightShortX"][0];
                this.SBP_RightShortY = (byte)kitConfigStruct["sbp_RightShortY"][0];
                this.SBP_RightLongX = (byte)kitConfigStruct["sbp_RightLongX"][0];
                this.SBP_RightLongY = (byte)kitConfigStruct["sbp_RightLongY"][0];
                this.SBP_LeftShortX = (byte)kitConfigStruct["sbp_LeftShortX"][0];
                this.SBP_LeftShortY = (byte)kitConfigStruct["sbp_LeftShortY"][0];
                this.SBP_LeftLongX = (byte)kitConfigStruct["sbp_LeftLongX"][0];
                this.SBP_LeftLongY = (byte)kitConfigStruct["sbp_LeftLongY"][0];
                this.LongSleevesType = (byte)kitConfigStruct["longSleevesType"][0];
            }

            /// <summary>
            /// Gives a default value per field under the same keys as KitConfigOffsetMap: numbers
            /// for numeric fields, empty strings for file names and opaque black for colours. The
            /// numbers are stored as boxed ints, not bytes.
            /// </summary>
            public readonly static SortedDictionary<string, object> kitConfigStruct_default = new SortedDictionary<string, object>()
            {
                {"shirtModel", 144},
                {"collar", 1},
                {"tightKit", 1},
                {"shirtPattern", 0},
                {"winterCollar", 1},
                {"shortsModel", 1},
                {"name", 1},
                {"nameShape", 0},
                {"nameY", 7},
                {"nameSize", 10},
                {"backNumberY", 15},
                {"backNumberSize", 7},
                {"backNumberSpacing", 1},
                {"chestNumberX", 7},
                {"chestNumberY", 3},
                {"chestNumberSize", 8},
                {"shortsNumberSide", 0},
                {"shortsNumberX", 7},
                {"shortsNumberY", 7},
                {"shortsNumberSize", 6},
                {"kitFile", ""},
                {"backNumbersFile", ""},
                {"chestNumbersFile", ""},
                {"legNumbersFile", ""},
                {"nameFontFile", ""},
                {"shirtColor1", new Color{ R = 0x00, G = 0x00, B = 0x00, A = 0xFF}},
                {"shirtColor2", new Color{ R = 0x00, G = 0x00, B = 0x00, A = 0xFF}},
                {"undershirtColor", new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}},
                {"shortsColor", new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}},
                {"socksColor", new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}},
                {"sbp_RightShortX", 7},
                {"sbp_RightShortY", 14},
                {"sbp_RightLongX", 7},
                {"sbp_RightLongY", 14},
                {"sbp_LeftShortX", 7},
                {"sbp_LeftShortY", 14},
                {"sbp_LeftLongX", 7},
                {"sbp_LeftLongY", 14},
                {"longSleevesType", 62}
            };
        }

        /// <summary>
        /// Static and read-only, so every window shares these entries and their choice lists. Lists
        /// built by zipping a range with itself pair each key with an equal label; Range(0, 8)
        /// yields (0,0)…(7,7), matching shirtPattern's three-bit field 5..7. A list should not
        /// offer more keys than its bit range holds: nameSize uses bits 1..5, five bits, and offers
        /// 0–31.
        /// </summary>
        public static readonly SortedDictionary<string, object[]> KitConfigOffsetMap = new SortedDictionary<string, object[]>() 
            { 
                /*  kitConfigDescrip[x = 0, y = 1, z = 2, w = 3, o = 4]
                    x = start offset                                                   e.g 0x00
                    y = no of bytes to read 
                         1: Byte reading
                         2: UInt16 reading 
                         3: Byte[] reading
                         16: String reading
                    z = start bit                                                      e.g 8.
                        -1: Rebuild new value is not required (only for y != 2)
                    w = end bit                                                        e.g 2.
                        -1: Rebuild new value is not required (only for y != 2)
                    o = corresponding Combobox data source
                            @type: IEnumerable<KeyValuePair<int, int>> where Key(int)=uint16_value, Value(int)=friendly_value
                            @type: IEnumerable<KeyValuePair<int, string>>
                */
                    /*            
                             x    y  z  w  o
                    */
                { "shirtModel",       new object[] {0x01, 1, -1,-1, new Dictionary<int, string>() {
                                                                { 144, "144" }, {160, "160" }, {176, "176 (Legacy)" }}.ToList()} },
                { "collar",           new object[] {0x14, 1, -1,-1, Enumerable.Range(1,116).ToArray().Zip(Enumerable.Range(1,116).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value )) } },         
                { "tightKit",         new object[] {0x1B, 1,  7, 7, new Dictionary<int, string>() {
                                                                { 0, "Off" }, {1, "On" }}.ToList()} },
                { "shirtPattern",     new object[] {0x24, 1,  5, 7, Enumerable.Range(0, 8).ToArray().Zip(Enumerable.Range(0, 8).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },         
                { "winterCollar",     new object[] {0x15, 1, -1, -1, Enumerable.Range(1,116).ToArray().Zip(Enumerable.Range(1,116).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },     
                { "shortsModel",      new object[] {0x03, 1, -1, -1, Enumerable.Range(0,18).ToArray().Zip(Enumerable.Range(0,18).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "name",             new object[] {0x1E, 1,  0, 0, new Dictionary<int, string>() {
                                                                { 0, "On" }, {1, "Off" }}.ToList()} },         
                { "nameShape",        new object[] {0x1D, 1,  6, 7, new Dictionary<int, string>() {
                                                                { 0, "Straight" }, { 1, "Light curve" }, { 2, "Medium curve" }, { 3, "Extreme curve" }}.ToList()} },  
                { "nameY",            new object[] {0x1C, 2,  4, 8, Enumerable.Range(0,18).ToArray().Zip(Enumerable.Range(0,18).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "nameSize",         new object[] {0x1D, 1,  1, 5, Enumerable.Range(0,32).ToArray().Zip(Enumerable.Range(0,32).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },      

                { "backNumberY",      new object[] {0x18, 1,  0, 4, Enumerable.Range(0,30).ToArray().Zip(Enumerable.Range(0,30).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "backNumberSize",   new object[] {0x18, 2,  6, 9, Enumerable.Range(0,15).ToArray().Zip(Enumerable.Range(0,15).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "backNumberSpacing",new object[] {0x19, 1,  4, 5, Enumerable.Range(0,4).ToArray().Zip(Enumerable.Range(0,4).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },      

                { "chestNumberX",     new object[] {0x1A, 1,  4, 7, Enumerable.Range(0,15).ToArray().Zip(Enumerable.Range(0,15).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "chestNumberY",     new object[] {0x1A, 1,  0, 2, Enumerable.Range(0,8).ToArray().Zip(Enumerable.Range(0,8).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    
                { "chestNumberSize",  new object[] {0x1B, 1,  0, 3, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    

                { "shortsNumberSide", new object[] {0x17, 1,  7, 7, new Dictionary<int, string>() {
                                                                { 0, "Left" }, { 1, "Right" }}.ToList()} },           
                { "shortsNumberX",    new object[] {0x16, 2,  6, 9, Enumerable.Range(0,15).ToArray().Zip(Enumerable.Range(0,15).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "shortsNumberY",    new object[] {0x16, 1,  1, 4, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "shortsNumberSize", new object[] {0x17, 1,  3, 6, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "kitFile",          new object[] {0x28,16, -1,-1, "" } },         
                { "backNumbersFile",  new object[] {0x38,16, -1,-1, "" } },         
                { "chestNumbersFile", new object[] {0x48,16, -1,-1, "" } },         
                { "legNumbersFile",   new object[] {0x58,16, -1,-1, "" } },         
                { "nameFontFile",     new object[] {0x68,16, -1,-1, "" } },        

                { "shirtColor1",      new object[] {0x4,  3, -1,-1, new Color{ R = 0x00, G = 0x00, B = 0x00, A = 0xFF}} },  
                { "shirtColor2",      new object[] {0x7,  3, -1,-1, new Color{ R = 0x00, G = 0x00, B = 0x00, A = 0xFF}} },
                { "undershirtColor",  new object[] {0x10, 3, -1,-1, new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}} },  
                { "shortsColor",      new object[] {0xA,  3, -1,-1, new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}} },  
                { "socksColor",       new object[] {0xD,  3, -1,-1, new Color{ R = 0x00, G = 0x00, B = 0x00,  A = 0xFF}} },      

                { "sbp_RightShortX",  new object[] {0x1F, 1,  4, 7, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    
                { "sbp_RightShortY",  new object[] {0x20, 1,  0, 4, Enumerable.Range(0,32).ToArray().Zip(Enumerable.Range(0,32).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    
                { "sbp_RightLongX",   new object[] {0x22, 1,  0, 3, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    
                { "sbp_RightLongY",   new object[] {0x22, 2,  4, 8, Enumerable.Range(0,32).ToArray().Zip(Enumerable.Range(0,32).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },    
                { "sbp_LeftShortX",   new object[] {0x1E, 1,  2, 5, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "sbp_LeftShortY",   new object[] {0x1E, 2,  6,10, Enumerable.Range(0,32).ToArray().Zip(Enumerable.Range(0,32).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },  
                { "sbp_LeftLongX",    new object[] {0x20, 2,  6, 9, Enumerable.Range(0,16).ToArray().Zip(Enumerable.Range(0,16).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },   
                { "sbp_LeftLongY",    new object[] {0x21, 1,  2, 6, Enumerable.Range(0,32).ToArray().Zip(Enumerable.Range(0,32).ToArray(), (key, value) => new KeyValuePair<int, int> (key, value ))} },  
                { "longSleevesType",  new object[] {0x02, 1, -1, -1, new Dictionary<int, string>() {
                                                                { 0x3E, "Normal & U-Shirt" }, {0xBB, "Only Undershirt"}}.ToList()} }  
            };
    }
}
