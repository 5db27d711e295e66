using System.Windows;

namespace SpdFlasherGui.Core
{
    /// <summary>
    /// Turns the failure messages of PartitionFlasher and FirmwareReader into the GUI's language.
    /// </summary>
    public static class ErrorTextTranslator
    {
        public static string TranslateMessage(string message)
        {
            // Null or empty comes back unchanged, as in LoginWindow.TranslateError.
            if (string.IsNullOrEmpty(message)) return message;

            // Substring matches on lowercased text, first hit wins; other messages come back as they
            // came. The step and partition stay in the task's log, which keeps the full message.
            string lowerErr = message.ToLowerInvariant();
            if (lowerErr.Contains("timeout waiting for the device")) return Application.Current.TryFindResource("Str_FlashTimeout") as string ?? "The device stopped answering";
            if (lowerErr.Contains("device refused")) return Application.Current.TryFindResource("Str_FlashRefused") as string ?? "The device refused the operation";
            if (lowerErr.Contains("corrupt reply from the device")) return Application.Current.TryFindResource("Str_FlashCorruptReply") as string ?? "The device sent a corrupt reply";
            if (lowerErr.Contains("not a valid pac")) return Application.Current.TryFindResource("Str_InvalidPac") as string ?? "The file is not a valid PAC firmware package";
            if (lowerErr.Contains("could not be opened")) return Application.Current.TryFindResource("Str_PortOpenFailed") as string ?? "The device's port could not be opened";

            return message;
        }
    }
}
