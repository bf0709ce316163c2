using System.Threading.Tasks;
using Avalonia.Controls;
using BelbeTec.Controllers;
using BelbeTec.Views;

namespace BelbeTec.Helpers;

public static class UpdatePrompt
{
    /// <summary>
    /// Asks for the latest version now and opens the window that fits the answer.
    /// </summary>
    public static async Task CheckNowAsync(Window owner)
    {
        var latest = await UpdateController.GetLatestAsync(true);
        Window window = latest.VersionInfo.Length == 0 ? new UpdateCantCheckWindow()
            : !latest.UpdateAvalable ? new UpdateNotRequired()
            : latest.ForceUpdate ? new UpdateMandatoryWindow()
            : new UpdateAvailableWindow();
        await window.ShowDialog(owner);
    }
}
