namespace SpdFlasherGui.Core
{
    public static class ErrorTextTranslator
    {
        public static string TranslateMessage(string message) => message;
    }
}
