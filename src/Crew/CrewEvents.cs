namespace Steady.Core.Crew;

/// Character event names. The character reads only these typed events,
/// never key text or form contents. Contract in src/client/crew.mjs.
public static class CrewEvents
{
    /// <summary>
    /// These strings are matched against the client contract, so renaming one breaks the mapping on
    /// the other side.
    /// </summary>
    public const string NameFocus = "name-focus";
    public const string NameTyping = "name-typing";
    public const string EmailFocus = "email-focus";
    public const string EmailTyping = "email-typing";
    public const string PasswordFocus = "password-focus";
    public const string PasswordTyping = "password-typing";
    public const string PasswordBlur = "password-blur";
    public const string CodeFocus = "code-focus";
    public const string CodeTyping = "code-typing";
    public const string SecurityHover = "security-hover";
    public const string LinkHover = "link-hover";
    public const string Submit = "submit";
    public const string Error = "error";
    public const string Success = "success";
}

/// The hit targets an event may route toward.
public static class CrewTargets
{
    /// <summary>
    /// Each must match a target name the character routes toward.
    /// </summary>
    public const string Logo = "logo";
    public const string Heading = "heading";
    public const string Form = "form";
    public const string Security = "security";
    public const string Submit = "submit";
}

/// Face names. The character decides which face an event produces.
public static class Faces
{
    /// <summary>
    /// The character picks the face; these strings must match its face names exactly.
    /// </summary>
    public const string Happy = "happy";
    public const string Delighted = "delighted";
    public const string Grin = "grin";
    public const string Calm = "calm";
    public const string Content = "content";
    public const string Worried = "worried";
    public const string Surprised = "surprised";
    public const string Curious = "curious";
    public const string Skeptical = "skeptical";
    public const string Smug = "smug";
    public const string Sneaky = "sneaky";
}
