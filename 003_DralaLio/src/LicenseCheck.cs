using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DralaLio.UI.Dialogs;
using RalvaRio;
using Serilog;

namespace DralaLio;

/// <summary>
/// The licence gate of the start. A stored licence key verified with <see cref="SignedLicenseCodec"/> lets the
/// program go on; without one, so does a trial counted from the first start. Once the trial is over,
/// <see cref="TrialExpiredDialog"/> opens, and the program goes on only when the user gives a valid key.
/// </summary>
internal static class LicenseCheck
{
    private const int TrialDays = 30;

    /// <summary>Holds the first start and a verified key, with the user's settings.</summary>
    private static readonly string StatePath = Path.Combine(App.UserDataDirectory, "license.json");

    /// <summary>Whether the program may go on.</summary>
    public static bool Run()
    {
        var state = File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject() : new JsonObject();
        if (state["FirstStart"] is null)
        {
            state["FirstStart"] = DateTime.UtcNow;
            Save(state);
        }

        if (IsValid((string?)state["LicenseKey"]))
        {
            return true;
        }

        var trialEnd = (DateTime)state["FirstStart"]! + TimeSpan.FromDays(TrialDays);
        if (DateTime.UtcNow < trialEnd)
        {
            Log.Information("Trial period until {TrialEnd:u}", trialEnd);
            return true;
        }

        Log.Information("Trial period ended on {TrialEnd:u}", trialEnd);
        while (true)
        {
            var dialog = new TrialExpiredDialog();
            if (dialog.ShowDialog() != true || !dialog.WantsToEnterLicense)
            {
                return false;
            }

            var key = AskForLicenseKey();
            if (key == null)
            {
                continue;
            }

            if (IsValid(key))
            {
                state["LicenseKey"] = key;
                Save(state);
                return true;
            }

            MessageBox.Show("The license key is not valid.", "License", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static bool IsValid(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }

        var result = SignedLicenseCodec.DecodeAndVerify<JsonElement>(licenseKey, VerifySignature);
        if (!result.IsValid)
        {
            Log.Warning("License key refused: {Error} {Detail}", result.Error, result.Detail);
        }

        return result.IsValid;
    }

    /// <summary>
    /// This project has no signing key, hence no public key to check a signature with: every signature fails,
    /// so every key is refused until a key pair exists.
    /// </summary>
    private static bool VerifySignature(byte[] payload, byte[] signature) => false;

    private static void Save(JsonObject state)
    {
        Directory.CreateDirectory(App.UserDataDirectory);
        File.WriteAllText(StatePath, state.ToJsonString());
    }

    /// <summary>Asks for a key in a small modal window; null when the user closes it.</summary>
    private static string? AskForLicenseKey()
    {
        var keyBox = new TextBox { MinWidth = 400, Margin = new Thickness(0, 4, 0, 12) };
        var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
        var window = new Window
        {
            Title = "Enter License Key",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel { Margin = new Thickness(20), Children = { new TextBlock { Text = "License key:" }, keyBox, okButton } },
        };
        okButton.Click += (_, _) => window.DialogResult = true;
        window.Loaded += (_, _) => keyBox.Focus();
        return window.ShowDialog() == true ? keyBox.Text.Trim() : null;
    }
}
