/*
 * The shape of keywords.json, which MainForm reads and rewrites whole.
 */
namespace MailSync;

public class KeywordFile
{
    /// <summary>Null when the file has no Keywords property; MainForm then keeps an empty list.</summary>
    public List<string>? Keywords { get; set; }
}
