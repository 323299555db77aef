/*
 * Defines the domain enums for conversation status, message source, operation mode and launcher
 * effect. Status and source values are explicit and spaced by ten, so keep existing numbers
 * unchanged when adding members.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    public enum ChatbotConversationStatus
    {
        Open = 0,
        Closed = 10,
    }

    public enum ChatbotMessageSource
    {
        User = 0,
        Rule = 10,
        Product = 20,
        Disambiguation = 30,
        Fallback = 40,
        System = 50,
        Ai = 60,
    }

    public enum ChatbotOperationMode
    {
        RulesOnly = 0,
        Mixed = 1,
        AiFirst = 2,
    }

    public enum ChatbotLauncherEffect
    {
        None = 0,
        NewMessage = 1,
        Pulse = 2,
        Halo = 3,
        Breathing = 4,
        Bounce = 5,
        Wiggle = 6,
        Ripple = 7,
    }
}
