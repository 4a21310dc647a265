/*
 * Window for choosing the uniform root folder: it shows the stored setting on open, and picking a
 * folder saves it to user settings at once and refreshes the text box. OK, Cancel and Escape all
 * just close the window.
 */
using Kit_Studio_2017.Properties;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kit_Studio_2017
{
  /// <summary>
  /// Interaction logic for settingsform.xaml
  /// </summary>
  public partial class SettingsForm : Window
  {
    public SettingsForm()
    {
      InitializeComponent();
      // PreviewKeyDown sees Escape before any focused control can handle it.
      PreviewKeyDown += new KeyEventHandler(HandleEsc);

      txtUniformRootFolder.Text = Settings.Default.uniformRoot;
      
                                  
    }
    private void HandleEsc(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
        this.Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void btnChooseUniformRootFolder_Click(object sender, RoutedEventArgs e)
    {
      string uniformRoot = Settings.Default.uniformRoot;

      CommonOpenFileDialog dlg = new CommonOpenFileDialog();
      dlg.Title = "Choose uniform root folder";
      dlg.IsFolderPicker = true;
      dlg.InitialDirectory = uniformRoot;
      dlg.AddToMostRecentlyUsedList = false;
      dlg.AllowNonFileSystemItems = false;
      dlg.DefaultDirectory = uniformRoot;
      dlg.EnsurePathExists = true;
      dlg.EnsureReadOnly = true;
      dlg.EnsureValidNames = true;
      dlg.Multiselect = false;
      dlg.ShowPlacesList = true;

      // Only a confirmed choice changes the setting; cancelling the dialog leaves the stored
      // folder as it was.
      if (dlg.ShowDialog(this) == CommonFileDialogResult.Ok)
      {
        // With IsFolderPicker set, FileName holds the chosen folder's path.
        Settings.Default.uniformRoot = dlg.FileName;
        Settings.Default.Save();
        txtUniformRootFolder.Text = Settings.Default.uniformRoot;
      }
      // Dispose releases the dialog's native resources once the result has been read.
      dlg.Dispose();
    }
  }
}
