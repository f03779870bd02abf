/*
 * Modal prompt that asks whether a backup should include files. The caller reads IncludeFiles
 * after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;
using SecureVault.Shared.Services;
using SecureVault.Shared.Models;

namespace SecureVault.WPF.Views
{
    public sealed partial class BackupOptionsWindow : Window
    {
        /// <summary>
        /// Defaults to true and changes only on confirm, so after a cancel it still reads true.
        /// </summary>
        public bool IncludeFiles { get; private set; } = true;
        public BackupOptionsWindow()
        {
            InitializeComponent();
            SecureVault.WPF.Services.WindowCorners.DisableSystemRounding(this);
        }

        private void OnDrag(object s, MouseButtonEventArgs e) => DragMove();
        private void OnCancel(object s, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void OnConfirm(object s, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as false.
            IncludeFiles = IncludeFilesCheck.IsChecked == true;
            DialogResult = true;
            Close();
        }
    }
}
