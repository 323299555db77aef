/*
 * Knowledge entry categories, with explicit values numbered in steps of ten.
 */
namespace Nop.Plugin.Misc.SalesChatbot.Domain;

public enum ChatbotEntryCategory
{
    General = 0,
    Shipping = 10,
    Payments = 20,
    Returns = 30,
    Orders = 40,
    Billing = 50,
    Products = 60,
    Contact = 70,
    Hours = 80,
}
