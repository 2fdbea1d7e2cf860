/*
 * Holds the default mail and chat addresses and the named web mail and AI chat services offered as
 * choices.
 */
namespace CompanionDock;

public static class MailVoice
{
    /// <summary>
    /// A bare mailto: URI leaves the choice of mail program to the system's registered handler.
    /// </summary>
    public const string DefaultMail = "mailto:";
    public const string DefaultChat = "https://chatgpt.com/";
    public static readonly (string Name, string Url)[] Mail =
    [
        ("Gmail", "https://mail.google.com/"), ("Outlook", "https://outlook.live.com/mail/"),
        ("Yahoo Mail", "https://mail.yahoo.com/")
    ];
    public static readonly (string Name, string Url)[] Chats =
    [
        ("ChatGPT", "https://chatgpt.com/"), ("Claude", "https://claude.ai/"),
        ("Gemini", "https://gemini.google.com/"), ("Copilot", "https://copilot.microsoft.com/")
    ];
}
