using DistantDesktop.Core;

namespace DistantDesktop.UI;

/// <summary>What both windows need: session events moved onto the UI thread, and the file prompts.</summary>
public static class UiHelpers
{
    /// <summary>Runs <paramref name="action"/> on the control's thread; session events arrive off it.</summary>
    public static void Post(this Control control, Action action)
    {
        if (control.IsDisposed || !control.IsHandleCreated)
            return;
        if (control.InvokeRequired)
            control.BeginInvoke(action);
        else
            action();
    }

    /// <summary>Asks whether to accept an offered file and into which folder; null declines.</summary>
    public static Task<string?> ChooseFolderAsync(Control owner, FileOffer offer)
    {
        if (owner.IsDisposed || !owner.IsHandleCreated)
            return Task.FromResult<string?>(null);
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        owner.Post(() =>
        {
            string? folder = null;
            if (MessageBox.Show(owner, $"Your partner offers \"{offer.FileName}\" ({offer.Size:N0} bytes). Accept it?",
                    "Incoming file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                using var dialog = new FolderBrowserDialog { Description = "Save \"" + offer.FileName + "\" into" };
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                    folder = dialog.SelectedPath;
            }
            answer.TrySetResult(folder);
        });
        return answer.Task;
    }

    /// <summary>Lets the user pick files and sends each through <paramref name="send"/>, reporting failures.</summary>
    public static async Task PickAndSendAsync(IWin32Window owner, Func<string, Task> send, Action<string> report)
    {
        string[] paths;
        using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Send file" })
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK)
                return;
            paths = dialog.FileNames;
        }

        await SendAllAsync(paths, send, report);
    }

    public static async Task SendAllAsync(IEnumerable<string> paths, Func<string, Task> send, Action<string> report)
    {
        foreach (var path in paths)
        {
            try { await send(path); }
            catch (Exception ex) { report(ex.Message); }
        }
    }

    public static string Describe(TransferInfo info) =>
        $"{(info.Outgoing ? "Sending" : "Receiving")} {info.FileName}: {(info.Size == 0 ? 100 : info.BytesDone * 100 / info.Size)}% of {info.Size:N0} bytes";
}
