namespace ObtaRen.Desktop.Services;

public static class UrlOpener
{
    public static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the string to the system handler, which chooses the program by
            // scheme.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // No handler registered for the scheme (e.g. no browser or mail client)
            // or the launch was refused; the link simply stays inert.
        }
    }
}
