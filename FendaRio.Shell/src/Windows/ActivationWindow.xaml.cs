/*
 * Lets the user copy this machine's fingerprint and submit an activation token to the shared
 * license manager, either typed in or loaded from a file. The fingerprint and status come from a
 * fresh evaluation when the window opens and after a successful activation. WasActivated tells the
 * caller whether a token was accepted.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using FendaRio.Core.Licensing;

namespace FendaRio.Shell.Windows;

/// <summary>
/// License-activation window: shows the machine fingerprint to copy, then accepts an
/// activation token pasted or imported from a file.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseManager _licenseManager;

    /// <summary>True when this session successfully activated a license.</summary>
    public bool WasActivated { get; private set; }

    public ActivationWindow(LicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
        InitializeComponent();
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // Evaluated anew on each call, so after a successful activation the status text shows the
        // new license.
        var eval = _licenseManager.Evaluate();
        FingerprintBox.Text = eval.MachineFingerprint;
        StatusText.Text = eval.StatusMessage;
    }

    private void OnCopyFpClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(FingerprintBox.Text);
        MessageBox.Show(
            "Empreinte machine copiée dans le presse-papiers.",
            "FendaRio Licence",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OnImportFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sélectionner le fichier de licence FendaRio (.lic)",
            Filter = "Fichier licence FendaRio (*.lic;*.json;*.txt)|*.lic;*.json;*.txt"
        };

        if (dialog.ShowDialog() != true)
            return;

        // Only fills the box with the file's whole text; activation still needs the Activate
        // button.
        TokenBox.Text = File.ReadAllText(dialog.FileName);
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input is rejected before it reaches the manager.
        if (string.IsNullOrWhiteSpace(TokenBox.Text))
        {
            MessageBox.Show(
                "Collez votre jeton d'activation ou importez un fichier .lic.",
                "Activation",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var (success, evaluation) = _licenseManager.ActivateFromContent(TokenBox.Text);
        // On rejection the window stays open with the manager's message so the user can correct
        // the token.
        if (!success)
        {
            MessageBox.Show(
                evaluation.StatusMessage,
                "Activation refusée",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        WasActivated = true;
        RefreshStatus();
        MessageBox.Show(
            $"Activation réussie !\n\n{evaluation.StatusMessage}",
            "Licence Perpétuelle Activée",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // Setting DialogResult closes the modal window and returns true from ShowDialog.
        DialogResult = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Closing without an activation returns false; assigning DialogResult closes the window in
        // either case.
        DialogResult = WasActivated;
    }
}
