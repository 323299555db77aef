/*
 * Three reply bands with implicit values following declaration order, so Auto is zero.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Services;

public enum ChatbotReplyBand
{
    Auto,
    Disambiguation,
    Fallback
}
