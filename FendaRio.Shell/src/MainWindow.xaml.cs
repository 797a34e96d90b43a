/*
 * Hosts the module views in one shell window, choosing which tabs appear from the edition manifest
 * and showing license state in a badge, a trial strip and a hint line. The profile, profile store,
 * license manager and privacy guard are created once here and passed to each module view through
 * callbacks. Views therefore read the current profile and watermark decision whenever they need
 * them. Prints reported by a view increment a persisted counter and refresh the license display.
 * Files tracked by the shared privacy guard are wiped when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FendaRio.Core.Config;
using FendaRio.Core.Licensing;
using FendaRio.Module.Aesthetics.Views;
using FendaRio.Module.Ceph.Views;
using FendaRio.Module.Forms.Views;
using FendaRio.Shell.Windows;

namespace FendaRio.Shell;

public partial class MainWindow : Window
{
    private readonly EditionManifest _edition;
    /// <summary>
    /// The activation dialog receives this same instance, so an activation made there is seen by
    /// the next Evaluate here.
    /// </summary>
    private readonly LicenseManager _licenseManager = new();
    private readonly ClinicProfileStore _profileStore = new();
    /// <summary>
    /// All module views receive this single guard, and the Closing handler wipes whatever it holds.
    /// </summary>
    private readonly SessionPrivacyGuard _privacyGuard = new();

    /// <summary>
    /// Can be replaced by the forms view's setter callback; the lambdas given to views read this
    /// field on each call rather than capturing one instance.
    /// </summary>
    private ClinicProfile _profile;
    private LicenseEvaluationResult _licenseEval = null!;
    private SmileModule _activeModule = SmileModule.Forms;

    private SmileFormView? _formsView;
    private SmileAestheticsView? _aestheticsView;
    private SmileCephView? _cephView;

    public MainWindow()
    {
        _edition = EditionManifest.LoadFromAppDirectory();
        _profile = _profileStore.Load();
        _licenseEval = _licenseManager.Evaluate();

        // Named controls exist only after InitializeComponent, so the title, visibility and
        // license updates must follow it.
        InitializeComponent();
        Title = _edition.AppTitle;
        EditionTitleText.Text = _edition.AppTitle;

        ApplyEditionVisibility();
        RefreshLicenseUi();
        // SelectModule also refreshes the license UI, so the trial strip reflects the default
        // tab's license.
        SelectModule(_edition.GetDefaultSmileModule());

        // The profile dialog waits for Loaded because WPF rejects an Owner window that has not yet
        // been shown.
        Loaded += OnWindowLoaded;
        Closing += (_, _) => _privacyGuard.WipeAllEphemeralFiles();
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // On first run an unconfigured profile forces the profile dialog; if it is cancelled
        // nothing is saved and the button is left as is.
        if (!_profile.IsConfigured)
        {
            var window = new ClinicProfileWindow(_profile) { Owner = this };
            if (window.ShowDialog() == true)
            {
                // The dialog edits _profile in place, so saving this same instance persists what
                // the user entered.
                _profileStore.Save(_profile);
                UpdateProfileButton();
            }
        }
        else
        {
            UpdateProfileButton();
        }
    }

    private void ApplyEditionVisibility()
    {
        NavFormsBtn.Visibility = _edition.ShowsModuleTab(SmileModule.Forms) ? Visibility.Visible : Visibility.Collapsed;
        NavAestheticsBtn.Visibility = _edition.ShowsModuleTab(SmileModule.Aesthetics) ? Visibility.Visible : Visibility.Collapsed;
        NavCephBtn.Visibility = _edition.ShowsModuleTab(SmileModule.Ceph) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateProfileButton()
    {
        ProfileBtn.Content = _profile.IsConfigured
            ? "⚙ " + _profile.DisplayPractitioner
            : "⚙ Configurer Profil Cabinet";
    }

    /// <summary>
    /// Views call this through their callbacks, so it uses whichever evaluation RefreshLicenseUi
    /// stored last.
    /// </summary>
    private bool ShouldWatermarkModule(SmileModule module)
    {
        return _licenseEval.IsModuleLicensed(module) == false;
    }

    private void RefreshLicenseUi()
    {
        // Re-evaluated on every refresh so remaining trial days and activations appear without a
        // restart.
        _licenseEval = _licenseManager.Evaluate();

        // The strip depends only on the active module; an activated license that lacks Ceph still
        // shows it while the Ceph tab is open.
        bool moduleOk = _licenseEval.IsModuleLicensed(_activeModule);
        TrialTopStrip.Visibility = moduleOk ? Visibility.Collapsed : Visibility.Visible;

        if (_licenseEval.State == LicenseState.Activated)
        {
            LicenseBadgeText.Text = "✓ LICENCE PERPÉTUELLE ACTIVE";
            LicenseBadgeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
            LicenseSummaryText.Text = _licenseEval.StatusMessage;

            if (!moduleOk)
                TrialStripText.Text = "Ce module n'est pas inclus dans votre licence actuelle — aperçu filigrané actif.";
        }
        else
        {
            // A trial with 12 days left shows "ÉVALUATION (12 J RESTANTS)"; any other
            // non-activated state shows the not-activated text.
            LicenseBadgeText.Text = _licenseEval.State == LicenseState.Trial
                ? $"ÉVALUATION ({_licenseEval.TrialDaysRemaining} J RESTANTS)"
                : "LICENCE NON ACTIVÉE";

            LicenseBadgeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24"));
            LicenseSummaryText.Text = _licenseEval.StatusMessage;
            TrialStripText.Text = _licenseEval.StatusMessage;
        }

        // The hint is only written, never cleared here; for example, the refresh after the 20th
        // print is the first to set it.
        if (_profile.PrintCount >= 20)
        {
            UpgradeHintText.Text =
                $"Vous avez déjà généré {_profile.PrintCount} documents ! " +
                "DentalPro V4 remplit vos feuilles en 1 clic — 100% de votre licence déduit →";
        }
    }

    private void OnPrintCompleted()
    {
        // Saved immediately so the count survives restarts, then refreshed so the hint can appear.
        _profile.PrintCount++;
        _profileStore.Save(_profile);
        RefreshLicenseUi();
    }

    private void SelectModule(SmileModule module)
    {
        _activeModule = module;
        HighlightNav(module);

        // ??= builds each view once and reuses it, keeping its state across tab switches. Each
        // view gets a profile getter, a watermark predicate bound to its own module, the shared
        // guard and the print callback. Only the forms view also gets a setter, so it alone can
        // replace and persist the profile.
        UserControl view = module switch
        {
            SmileModule.Forms => _formsView ??= new SmileFormView(
                () => _profile,
                p =>
                {
                    _profile = p;
                    _profileStore.Save(p);
                },
                () => ShouldWatermarkModule(SmileModule.Forms),
                _privacyGuard,
                OnPrintCompleted),

            SmileModule.Aesthetics => _aestheticsView ??= new SmileAestheticsView(
                () => _profile,
                () => ShouldWatermarkModule(SmileModule.Aesthetics),
                _privacyGuard,
                OnPrintCompleted),

            SmileModule.Ceph => _cephView ??= new SmileCephView(
                () => _profile,
                () => ShouldWatermarkModule(SmileModule.Ceph),
                _privacyGuard,
                OnPrintCompleted),

            _ => throw new ArgumentOutOfRangeException(nameof(module))
        };

        ModuleHost.Content = view;
        // Needed after switching because the strip's visibility depends on the newly active
        // module.
        RefreshLicenseUi();
    }

    private void HighlightNav(SmileModule active)
    {
        // The active button gets its module colour and the others share this inactive brush; all
        // brushes are rebuilt on each call.
        var inactive = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));

        NavFormsBtn.Background = active == SmileModule.Forms
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F4C81"))
            : inactive;

        NavAestheticsBtn.Background = active == SmileModule.Aesthetics
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9D174D"))
            : inactive;

        NavCephBtn.Background = active == SmileModule.Ceph
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0369A1"))
            : inactive;
    }

    private void OnNavFormsClick(object sender, RoutedEventArgs e) => SelectModule(SmileModule.Forms);
    private void OnNavAestheticsClick(object sender, RoutedEventArgs e) => SelectModule(SmileModule.Aesthetics);
    private void OnNavCephClick(object sender, RoutedEventArgs e) => SelectModule(SmileModule.Ceph);

    private void OnOpenProfileClick(object sender, RoutedEventArgs e)
    {
        var window = new ClinicProfileWindow(_profile) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _profileStore.Save(_profile);
            UpdateProfileButton();
        }
    }

    private void OnOpenActivationClick(object sender, RoutedEventArgs e)
    {
        var window = new ActivationWindow(_licenseManager) { Owner = this };
        window.ShowDialog();
        // The dialog result is ignored; the refresh runs either way and shows whatever state the
        // shared manager now reports.
        RefreshLicenseUi();
    }

    private void OnOpenPortalClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser on modern .NET;
            // any launch failure is swallowed below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor-portal.example")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore if the browser fails to launch.
        }
    }
}
