/*
 * Lead states with explicit values spaced by ten, from New to Closed.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Domain
{
    public enum ChatbotLeadStatus
    {
        New = 0,
        Contacted = 10,
        Closed = 20,
    }
}
