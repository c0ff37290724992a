/*
 * Enumerations for row kinds, AI tool integrations, their registration states and support prompt
 * kinds, plus a view contract exposing Release.
 */
namespace UwDiff.App.Views
{
    public enum RowKind { Same, Changed, Deleted, Inserted, Fold, Added = Inserted, Removed = Deleted, Modified = Changed }
}

namespace UwDiff.App
{
    public enum AiTool { Claude, ClaudeDesktop, Codex, Gemini, VsCode }

    public enum AiToolState
    {
        Unknown, Missing, Available, Installed, HandRegistered, Unreadable,
    }

    public interface IResultView { void Release(); }

    public enum SupportPromptKind { None, First, Reminder, Season }
}
