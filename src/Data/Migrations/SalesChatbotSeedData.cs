/*
 * Holds the starter knowledge base as a static list of eight bilingual records, one per category
 * used. Each record pairs an English and a Spanish question, HTML answer, pipe-separated keyword
 * and synonym lists, and an optional button list already written as JSON text. The static
 * constructor builds the list once before Entries is first read, and nothing in the class changes
 * it afterward. ToJsonArray converts the pipe-separated lists into JSON array text, the same form
 * the button lists already use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Nop.Plugin.Misc.SalesChatbot.Domain;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Migrations;

/// <summary>
/// The starter knowledge base, expressed as C# data.
/// </summary>
internal static class SalesChatbotSeedData
{
    #region Ctor

    /// <summary>
    /// Runs once, before the first access to any static member (including a call to ToJsonArray),
    /// so Entries is always populated when read.
    /// </summary>
    static SalesChatbotSeedData()
    {
        // Arguments are positional and follow the SeedEntry parameter order: category, display
        // order, the five English fields, then the five Spanish fields in the same order.
        // DisplayOrder runs 1 to 8 in list order. Payments, Hours and Products have null buttons
        // in both languages. The other button arrays hold objects with label, action and value,
        // where url actions carry a site path and lead actions carry an empty value.
        Entries = new List<SeedEntry>
        {
            new(ChatbotEntryCategory.Shipping,  1, "Do you ship? How long does delivery take?", "<p>Yes, we ship your order. Delivery time depends on your location and the shipping option you pick at checkout — you will see the available options and their cost before paying.</p>", "shipping|ship|delivery|deliver|arrive", "send|sent|shipment|courier", "[{\"label\":\"Browse products\",\"action\":\"url\",\"value\":\"/\"}]", "¿Hacen envíos? ¿Cuánto tarda en llegar?", "<p>Sí, enviamos tu pedido. El tiempo de entrega depende de tu ubicación y de la opción de envío que elijas al pagar — verás las opciones disponibles y su costo antes de confirmar.</p>", "envio|envios|entrega|tarda|llega", "enviar|mandan|paqueteria|llegar", "[{\"label\":\"Ver productos\",\"action\":\"url\",\"value\":\"/\"}]"),
            new(ChatbotEntryCategory.Payments,  2, "What payment methods do you accept?", "<p>You can see every payment method we accept on the checkout page before confirming your order. If you have trouble paying, leave us your contact details and we will help you.</p>", "payment|pay|card|transfer", "installments|cash|paypal|methods", null, "¿Qué formas de pago aceptan?", "<p>Puedes ver todas las formas de pago disponibles en la página de pago antes de confirmar tu pedido. Si tienes problemas para pagar, déjanos tus datos y te ayudamos.</p>", "pago|pagos|tarjeta|transferencia|efectivo|oxxo|meses", "pagar|deposito|credito|debito", null),
            new(ChatbotEntryCategory.Returns,   3, "Can I return or exchange a product?", "<p>We want you to be happy with your purchase. Write to us with your order number and we will explain the return or exchange steps for your case.</p>", "return|exchange|refund|warranty", "returns|broken|defective|change", "[{\"label\":\"Talk to someone\",\"action\":\"lead\",\"value\":\"\"}]", "¿Puedo devolver o cambiar un producto?", "<p>Queremos que quedes contento con tu compra. Escríbenos con tu número de pedido y te explicamos los pasos de devolución o cambio para tu caso.</p>", "devolucion|devolver|cambio|garantia|reembolso", "cambiar|defectuoso|roto|falla", "[{\"label\":\"Hablar con alguien\",\"action\":\"lead\",\"value\":\"\"}]"),
            new(ChatbotEntryCategory.Hours,     4, "What are your business hours?", "<p>Our online store is open 24/7 — you can order at any time. Our support team replies during business hours.</p>", "hours|open|schedule", "opening|closed|attention", null, "¿Cuál es su horario de atención?", "<p>Nuestra tienda en línea está abierta 24/7 — puedes ordenar a cualquier hora. Nuestro equipo de soporte responde en horario hábil.</p>", "horario|horarios|atienden|abierto", "abren|cierran|atencion", null),
            new(ChatbotEntryCategory.Orders,    5, "How can I track my order?", "<p>You can check the status of your order from your account, under order history. If you checked out as a guest or need help, leave us your details and we will look it up for you.</p>", "order|track|tracking|status", "shipment|shipped|package|where", "[{\"label\":\"My account\",\"action\":\"url\",\"value\":\"/order/history\"},{\"label\":\"Leave my details\",\"action\":\"lead\",\"value\":\"\"}]", "¿Cómo puedo rastrear mi pedido?", "<p>Puedes consultar el estado de tu pedido desde tu cuenta, en el historial de pedidos. Si compraste como invitado o necesitas ayuda, déjanos tus datos y lo revisamos por ti.</p>", "pedido|rastrear|seguimiento|guia|estatus", "orden|paquete|envio|donde", "[{\"label\":\"Mi cuenta\",\"action\":\"url\",\"value\":\"/order/history\"},{\"label\":\"Dejar mis datos\",\"action\":\"lead\",\"value\":\"\"}]"),
            new(ChatbotEntryCategory.Billing,   6, "Do you issue invoices?", "<p>If you need an invoice for your purchase, leave us your contact details and order number and we will get back to you with the steps.</p>", "invoice|billing|receipt", "tax|fiscal", "[{\"label\":\"Talk to someone\",\"action\":\"lead\",\"value\":\"\"}]", "¿Emiten factura?", "<p>Si necesitas factura de tu compra, déjanos tus datos de contacto y tu número de pedido y te contactamos con los pasos.</p>", "factura|facturas|cfdi|rfc|fiscal", "facturar|facturacion", "[{\"label\":\"Hablar con alguien\",\"action\":\"lead\",\"value\":\"\"}]"),
            new(ChatbotEntryCategory.Products,  7, "Do you have a specific product? Price and availability", "<p>Tell me what you are looking for and I will search our catalog for you — for example: \"do you have wireless headphones?\".</p>", "have|looking|price|available|stock", "sell|carry|cost|how much", null, "¿Tienen un producto? Precio y disponibilidad", "<p>Dime qué estás buscando y lo busco en nuestro catálogo — por ejemplo: \"¿tienen audífonos inalámbricos?\".</p>", "tienen|busco|precio|disponible|hay", "venden|manejan|cuesta|existencia", null),
            new(ChatbotEntryCategory.Contact,   8, "I want to talk to a person", "<p>Of course. Leave me your name and contact details and someone from our team will reach out as soon as possible.</p>", "human|person|agent|contact", "advisor|help|someone|speak", "[{\"label\":\"Leave my details\",\"action\":\"lead\",\"value\":\"\"}]", "Quiero hablar con una persona", "<p>Claro que sí. Déjame tu nombre y tus datos de contacto y alguien de nuestro equipo te contactará lo antes posible.</p>", "humano|asesor|agente|contacto|persona", "alguien|ayuda|hablar|atencion", "[{\"label\":\"Dejar mis datos\",\"action\":\"lead\",\"value\":\"\"}]")
        };
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Converts a pipe-separated list into a JSON array. Empty input becomes null.
    /// </summary>
    internal static string ToJsonArray(string pipeSeparated)
    {
        // Null, empty or whitespace-only input yields null rather than an empty JSON array.
        if (string.IsNullOrWhiteSpace(pipeSeparated))
            return null;

        // Splits only on the pipe character. Entries are trimmed first and empties then dropped,
        // so "a| |b " gives a and b, while a phrase such as "how much" keeps its inner space and
        // stays one item.
        var items = pipeSeparated.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Default serializer options give compact output in split order, so "shipping|ship"
        // becomes ["shipping","ship"]. Input made only of pipes passes the whitespace check and
        // serializes to [].
        return JsonSerializer.Serialize(items);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Exposed read-only and assigned only in the static constructor. Item order matches each
    /// record's DisplayOrder.
    /// </summary>
    internal static IReadOnlyList<SeedEntry> Entries { get; }

    #endregion

    #region Nested classes

    /// <summary>
    /// One seed row holding both languages. Every field is a string except Category and
    /// DisplayOrder, so swapping two string parameters here would silently shift values in every
    /// new(...) call above instead of failing to compile.
    /// </summary>
    internal sealed record SeedEntry(
        ChatbotEntryCategory Category,
        int DisplayOrder,
        string QuestionEn,
        string AnswerEn,
        string KeywordsEn,
        string SynonymsEn,
        string ButtonsEn,
        string QuestionEs,
        string AnswerEs,
        string KeywordsEs,
        string SynonymsEs,
        string ButtonsEs);

    #endregion
}
