namespace Nop.Plugin.Misc.SalesChatbot.Services.Onboarding;

/// <summary>
/// A snapshot of how complete a store's chatbot setup is. Everything the dashboard needs
/// comes from this one object, so the checklist and the headline status can never disagree.
/// </summary>
public class ChatbotSetupStatus
{
    #region Properties

    /// <summary>
    /// Whether the widget is placed on the storefront. The chatbot renders from a cms
    /// component, so enabling the plugin alone shows nothing — this is the step that is
    /// easiest to miss.
    /// </summary>
    public bool WidgetActive { get; set; }

    /// <summary>Whether the chatbot is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Whether at least one active entry exists for this store (or globally).</summary>
    public bool HasActiveKnowledge { get; set; }

    /// <summary>Whether the built-in pack has been reviewed and accepted once.</summary>
    public bool KnowledgeReviewed { get; set; }

    /// <summary>
    /// Whether the appearance has been saved at least once. The widget defaults are tuned for
    /// the base storefront theme, so on most sites this should be a deliberate choice rather
    /// than a matter of guesswork left unticked.
    /// </summary>
    public bool AppearanceTouched { get; set; }

    /// <summary>
    /// Whether the site is actually pointed at an AI provider — a *Test AI connection* has
    /// succeeded with an API key still on file. While this is false nothing the client types
    /// ever reaches a model, so the bot can only ever answer from the knowledge base.
    /// </summary>
    public bool AiConnected { get; set; }

    /// <summary>Whether visitors can ever get a lead out of the chatbot.</summary>
    public bool LeadCaptureReady { get; set; }

    /// <summary>Whether visitors can actually use the chatbot right now.</summary>
    public bool UsableNow => WidgetActive && Enabled && HasActiveKnowledge;

    #endregion

    // ---- Hosted trial (wired from the license status) ----

    /// <summary>Whether the store is currently on its trial.</summary>
    public bool IsTrialActive { get; set; }

    /// <summary>Conversations used against the trial allowance.</summary>
    public int TrialConversationsUsed { get; set; }

    /// <summary>The trial's conversation allowance.</summary>
    public int TrialConversationsQuota { get; set; }
}
