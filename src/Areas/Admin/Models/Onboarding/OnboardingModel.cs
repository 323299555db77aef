#region

using Nop.Web.Framework.Models;

#endregion

namespace Nop.Plugin.Misc.SalesChatbot.Areas.Admin.Models.Onboarding;

// Model behind the onboarding widget: the "what to do next" checklist.
public record OnboardingModel : BaseNopModel
{
    #region Ctor

    public OnboardingModel()
    {
        Steps = new List<OnboardingStepModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// True when the chatbot is usable for the store right now.
    /// </summary>
    public bool UsableNow { get; set; }

    /// <summary>
    /// True while the trial is running the conversations.
    /// </summary>
    public bool IsTrialActive { get; set; }

    /// <summary>
    /// Shown against TrialConversationsQuota as a used-of-total count.
    /// </summary>
    public int TrialConversationsUsed { get; set; }

    public int TrialConversationsQuota { get; set; }

    public IList<OnboardingStepModel> Steps { get; set; }

    #endregion
}
