/*
 * Carries a dialogue request and holds the conversation constants: the rumor section numbers that
 * ResolveRumor selects between, and the menu labels for the ask-about and rumor choices.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaCitizenDialogueRequestV01(
    string StableCitizenId,
    bool RepeatInteraction,
    ArenaCitizenDialogueWorldContextV01 Context);

public static class ArenaCitizenConversationAuthorityV01
{
    public const int GeneralRumorSection = 159;
    public const int WorkRumorSection = 160;
    public static readonly IReadOnlyList<string> AskAboutChoices =
        new[] { "Who are you?", "Where is...", "Rumors...", "Exit" };
    public static readonly IReadOnlyList<string> RumorChoices =
        new[] { "General", "Work", "Back" };
}
