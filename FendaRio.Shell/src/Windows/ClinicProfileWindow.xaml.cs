/*
 * Edits the caller's ClinicProfile instance directly. Fields are copied into the boxes on open and
 * written back only on Save, so after a true result the caller persists the same object.
 */
using System.Windows;
using FendaRio.Core.Config;

namespace FendaRio.Shell.Windows;

/// <summary>Edits the practitioner and clinic profile.</summary>
public partial class ClinicProfileWindow : Window
{
    public ClinicProfile Profile { get; }

    public ClinicProfileWindow(ClinicProfile current)
    {
        // Kept by reference, not copied; Cancel writes nothing, leaving the caller's profile
        // untouched.
        Profile = current;
        InitializeComponent();

        TitleBox.Text = current.PractitionerTitle;
        NameBox.Text = current.PractitionerName;
        SpecialtyBox.Text = current.Specialty;
        InpeBox.Text = current.Inpe;
        ClinicNameBox.Text = current.ClinicName;
        AddressBox.Text = current.Address;
        CityBox.Text = current.City;
        PhoneBox.Text = current.Phone;
        IceBox.Text = current.Ice;
        ReserveCachetCheck.IsChecked = current.ReserveCachetBox;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Each field is trimmed; a blank title falls back to "Dr.", so "   " becomes "Dr." while "
        // Pr. " becomes "Pr.".
        Profile.PractitionerTitle = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Dr." : TitleBox.Text.Trim();
        Profile.PractitionerName = NameBox.Text.Trim();
        Profile.Specialty = SpecialtyBox.Text.Trim();
        Profile.Inpe = InpeBox.Text.Trim();
        Profile.ClinicName = ClinicNameBox.Text.Trim();
        Profile.Address = AddressBox.Text.Trim();
        Profile.City = CityBox.Text.Trim();
        Profile.Phone = PhoneBox.Text.Trim();
        Profile.Ice = IceBox.Text.Trim();
        // An indeterminate checkbox (null) counts as unchecked.
        Profile.ReserveCachetBox = ReserveCachetCheck.IsChecked == true;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
