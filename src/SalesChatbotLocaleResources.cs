/*
 * Holds one fixed table of user-facing texts for the chatbot plugin, keyed by resource name. Each
 * entry pairs an English text with a Spanish text, covering the admin menu, license and
 * configuration pages, test chat, knowledge base, conversations, leads, notification emails,
 * storefront widget strings and permission names. The table is built once when the type is first
 * used and is only exposed for reading, so any code that needs a text looks it up by key and picks
 * the language field it wants.
 */
using System.Collections.Generic;

namespace Nop.Plugin.Misc.SalesChatbot;

/// <summary>
/// A static holder with a single property, so there is no instance state; every caller sees the
/// same table, which is created during type initialization.
/// </summary>
public static class SalesChatbotLocaleResources
{
    /// <summary>
    /// Keys are compared with the default case-sensitive string comparer, so a lookup must match
    /// the key's exact spelling and casing. Entries are added through the indexer form of the
    /// collection initializer, so a repeated key replaces the earlier entry without an exception;
    /// the last pair written for that key is the one that stays. Values with placeholders such as
    /// {0}, {1} and {2} are composite format strings, and the caller must supply that many
    /// arguments. In "~${2}", the dollar sign is literal text because the string is not
    /// interpolated. The quick-reply defaults and the filter words are split with "\n", one item
    /// per line.
    /// </summary>
    public static IReadOnlyDictionary<string, (string En, string Es)> Resources { get; } =
        new Dictionary<string, (string En, string Es)>
        {
            // Admin menu
            ["Plugins.Misc.SalesChatbot.Menu.Root"] = ("Sales Chatbot", "Sales Chatbot"),
            ["Plugins.Misc.SalesChatbot.Menu.Onboarding"] = ("Getting started", "Primeros pasos"),
            ["Plugins.Misc.SalesChatbot.Menu.Knowledge"] = ("Knowledge base", "Base de conocimiento"),
            ["Plugins.Misc.SalesChatbot.Menu.Conversations"] = ("Conversations", "Conversaciones"),
            ["Plugins.Misc.SalesChatbot.Menu.Leads"] = ("Leads", "Prospectos"),
            ["Plugins.Misc.SalesChatbot.Menu.Test"] = ("Test the chatbot", "Probar el chatbot"),
            ["Plugins.Misc.SalesChatbot.Menu.Configuration"] = ("Configuration", "Configuración"),

            // License section on the configuration page
            ["Plugins.Misc.SalesChatbot.License.Section"] = ("License", "Licencia"),
            ["Plugins.Misc.SalesChatbot.License.Activated.Title"] = ("License activated", "Licencia activada"),
            ["Plugins.Misc.SalesChatbot.License.Activated.Subtitle"]
                = ("This store runs a registered license of Sales Chatbot.", "Esta tienda ejecuta una licencia registrada de Sales Chatbot."),
            ["Plugins.Misc.SalesChatbot.License.Activated.DomainLabel"] = ("Licensed domain", "Dominio licenciado"),
            ["Plugins.Misc.SalesChatbot.License.Activated.ExpiresLabel"] = ("Support until", "Soporte hasta"),
            ["Plugins.Misc.SalesChatbot.License.LicensedToLabel"] = ("Licensed to", "Licenciada a"),
            ["Plugins.Misc.SalesChatbot.License.Status.GracePeriod"]
                = ("The license support period has expired; the plugin keeps working during the grace period. "
                   + "Renew to keep receiving updates.",
                   "El periodo de soporte de la licencia expiró; el plugin sigue funcionando durante el periodo de gracia. "
                   + "Renueva para seguir recibiendo actualizaciones."),
            ["Plugins.Misc.SalesChatbot.License.ChangeLicense"] = ("Change license", "Cambiar licencia"),
            ["Plugins.Misc.SalesChatbot.License.Trial.Badge"] = ("Free trial.", "Prueba gratis."),
            ["Plugins.Misc.SalesChatbot.License.Trial.Conversations"]
                = ("{0} of {1} conversations used this month.", "{0} de {1} conversaciones utilizadas este mes."),
            ["Plugins.Misc.SalesChatbot.License.Trial.Knowledge"]
                = ("{0} of {1} active answers in use.", "{0} de {1} respuestas activas en uso."),
            ["Plugins.Misc.SalesChatbot.License.Trial.BuyLink"] = ("Get a license", "Obtener una licencia"),
            ["Plugins.Misc.SalesChatbot.License.DetectedDomain"] = ("Detected domain", "Dominio detectado"),
            ["Plugins.Misc.SalesChatbot.License.DetectedDomain.Hint"]
                = ("The license must be issued for this exact domain.", "La licencia debe emitirse exactamente para este dominio."),
            ["Plugins.Misc.SalesChatbot.License.Fields.LicenseKey"] = ("License key", "Clave de licencia"),
            ["Plugins.Misc.SalesChatbot.License.Fields.LicenseKey.Hint"]
                = ("Paste the license key you received (it starts with LSIG1). Leave blank to run in trial mode.",
                   "Pega la clave de licencia que recibiste (comienza con LSIG1). Déjala en blanco para operar en modo de prueba."),
            ["Plugins.Misc.SalesChatbot.License.Activate.Button"] = ("Validate and save", "Validar y guardar"),
            ["Plugins.Misc.SalesChatbot.License.Saved.Valid"]
                = ("The license was validated and saved.", "La licencia se validó y guardó correctamente."),
            ["Plugins.Misc.SalesChatbot.License.Saved.Trial"]
                = ("The key was saved but no valid license applies to this domain; the plugin runs in trial mode.",
                   "La clave se guardó pero ninguna licencia válida aplica a este dominio; el plugin opera en modo de prueba."),
            // Online validation
            ["Plugins.Misc.SalesChatbot.License.Online.Section"] = ("Online validation", "Validación en línea"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.None"] = ("Not verified online yet.", "Aún sin verificar en línea."),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.Active"] = ("Active", "Activa"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.Revoked"] = ("Revoked", "Revocada"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.Expired"] = ("Expired", "Expirada"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.NotFound"] = ("Not found", "No encontrada"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.Invalid"] = ("Unverified (ignored)", "No verificable (ignorada)"),
            ["Plugins.Misc.SalesChatbot.License.Online.Status.Stale"] = ("Outdated (offline result applies)",
                "Desactualizada (aplica el resultado sin conexión)"),
            ["Plugins.Misc.SalesChatbot.License.Online.Observation"] = ("Observation only", "Solo observación"),
            ["Plugins.Misc.SalesChatbot.License.Online.RevokedNotice"]
                = ("This license was revoked by the vendor; the plugin has switched to trial mode. "
                   + "Contact support if you believe this is a mistake.",
                   "El proveedor revocó esta licencia; el plugin cambió a modo de prueba. Contacta a soporte si crees que es un error."),
            ["Plugins.Misc.SalesChatbot.License.Online.ReceivedAt"] = ("Last verified", "Última verificación"),
            ["Plugins.Misc.SalesChatbot.License.Online.LastAttempt"] = ("Last attempt", "Último intento"),
            ["Plugins.Misc.SalesChatbot.License.Online.VerifyNow"] = ("Verify now", "Verificar ahora"),
            ["Plugins.Misc.SalesChatbot.License.Online.Checked"]
                = ("Online validation completed.", "Validación en línea completada."),
            ["Plugins.Misc.SalesChatbot.License.Online.Unavailable"]
                = ("Online validation is unavailable right now; the local license result still applies.",
                   "La validación en línea no está disponible por ahora; el resultado local de la licencia sigue aplicando."),

            // Admin configuration page
            ["Plugins.Misc.SalesChatbot.Configure.Title"] = ("Sales Chatbot configuration", "Configuración de Sales Chatbot"),
            ["Plugins.Misc.SalesChatbot.Configure.Saved"] = ("The settings were saved.", "La configuración se guardó."),
            ["Plugins.Misc.SalesChatbot.Configure.Section.General"] = ("General", "General"),
            ["Plugins.Misc.SalesChatbot.Configure.Section.Appearance"] = ("Appearance", "Apariencia"),
            ["Plugins.Misc.SalesChatbot.Configure.Section.Ai"] = ("Artificial intelligence", "Inteligencia artificial"),
            ["Plugins.Misc.SalesChatbot.Configure.Section.Limits"] = ("Limits and security", "Límites y seguridad"),
            ["Plugins.Misc.SalesChatbot.Configure.Section.Notifications"] = ("Notifications", "Notificaciones"),
            ["Plugins.Misc.SalesChatbot.Configure.Ai.Intro"]
                = ("Optional. Mixed mode is recommended: clear matches answer instantly from your knowledge base at no cost, "
                   + "and the AI handles only what the rules cannot — always grounded on your knowledge base and catalog, "
                   + "with your own API key.",
                   "Opcional. El modo mixto es el recomendado: las coincidencias claras responden al instante desde tu base de "
                   + "conocimiento sin costo, y la IA atiende solo lo que las reglas no saben — siempre apegada a tu base y "
                   + "catálogo, con tu propia clave de API."),
            ["Plugins.Misc.SalesChatbot.Ai.Test.Button"] = ("Test connection", "Probar conexión"),
            ["Plugins.Misc.SalesChatbot.Ai.Test.Hint"]
                = ("Sends a tiny request to your provider using the values above (a blank key uses the saved one). "
                   + "Nothing is charged beyond that request.",
                   "Envía una petición mínima a tu proveedor con los valores de arriba (una clave en blanco usa la guardada). "
                   + "No se cobra nada más allá de esa petición."),
            ["Plugins.Misc.SalesChatbot.Ai.Test.Success"] = ("Connection successful.", "Conexión exitosa."),
            ["Plugins.Misc.SalesChatbot.Ai.Test.Failure"]
                = ("The connection failed. Check the provider, model, key and base URL.",
                   "La conexión falló. Revisa el proveedor, el modelo, la clave y la URL base."),
            ["Plugins.Misc.SalesChatbot.Ai.SpendToDate"] = ("Estimated spend this month", "Gasto estimado este mes"),

            // Reset
            ["Plugins.Misc.SalesChatbot.Configure.Reset.Section"] = ("Reset configuration", "Restablecer configuración"),
            ["Plugins.Misc.SalesChatbot.Configure.Reset.Hint"]
                = ("Restores the settings of the selected store to their defaults. "
                   + "Your knowledge base, conversations and leads are NOT touched.",
                   "Restaura la configuración de la tienda seleccionada a sus valores por defecto. "
                   + "Tu base de conocimiento, conversaciones y prospectos NO se tocan."),
            ["Plugins.Misc.SalesChatbot.Configure.Reset.Button"] = ("Reset configuration", "Restablecer configuración"),
            ["Plugins.Misc.SalesChatbot.Configure.Reset.Confirm"]
                = ("This restores every setting of this scope to its default value. Continue?",
                   "Esto restaura toda la configuración de este ámbito a sus valores por defecto. ¿Continuar?"),
            ["Plugins.Misc.SalesChatbot.Configure.Reset.Done"]
                = ("The configuration was reset to its defaults.", "La configuración se restableció a sus valores por defecto."),
            ["Plugins.Misc.SalesChatbot.Configure.HiddenBanner"]
                = ("The chatbot is hidden from the public. Test it here and turn it on when you are ready.",
                   "El chatbot está oculto al público. Pruébalo aquí y enciéndelo cuando estés listo."),

            // Test chat
            ["Plugins.Misc.SalesChatbot.Test.Title"] = ("Test the chatbot", "Probar el chatbot"),
            ["Plugins.Misc.SalesChatbot.Test.Intro"]
                = ("Chat with your assistant exactly as a visitor would — same knowledge base, same catalog, same AI. "
                   + "Nothing is stored: no conversation, no lead, no trial usage.",
                   "Conversa con tu asistente exactamente como lo haría un visitante — misma base de conocimiento, mismo "
                   + "catálogo, misma IA. No se guarda nada: ni conversación, ni prospecto, ni consumo de la prueba gratis."),
            ["Plugins.Misc.SalesChatbot.Test.CapsNote"]
                = ("AI answers in this tester are real provider calls: they count against your daily AI cap and the "
                   + "estimated monthly spend.",
                   "Las respuestas con IA de esta pantalla son llamadas reales al proveedor: cuentan contra tu tope diario "
                   + "de IA y el gasto mensual estimado."),
            ["Plugins.Misc.SalesChatbot.Test.Mode"] = ("Mode", "Modo"),
            ["Plugins.Misc.SalesChatbot.Test.Mode.Configured"] = ("As configured ({0})", "El configurado ({0})"),
            ["Plugins.Misc.SalesChatbot.Test.Language"] = ("Language", "Idioma"),
            ["Plugins.Misc.SalesChatbot.Test.Reset"] = ("Restart conversation", "Reiniciar conversación"),
            ["Plugins.Misc.SalesChatbot.Test.Empty"]
                = ("Send a message to see exactly how the assistant replies.",
                   "Envía un mensaje para ver exactamente cómo responde el asistente."),
            ["Plugins.Misc.SalesChatbot.Test.Details"] = ("Details", "Detalles"),
            ["Plugins.Misc.SalesChatbot.Test.Diag.Mode"] = ("Mode used", "Modo usado"),
            ["Plugins.Misc.SalesChatbot.Test.Diag.Latency"] = ("Latency", "Latencia"),
            ["Plugins.Misc.SalesChatbot.Test.Diag.EditEntry"] = ("edit", "editar"),
            ["Plugins.Misc.SalesChatbot.Test.Diag.AiSkipped"] = ("AI did not answer: {0}", "La IA no respondió: {0}"),
            ["Plugins.Misc.SalesChatbot.Test.Lead.MockNote"]
                = ("Preview only — nothing is saved and no email is sent.",
                   "Solo vista previa — no se guarda nada ni se envía ningún correo."),
            ["Plugins.Misc.SalesChatbot.Test.Header.Subtitle"] = ("Test preview", "Vista de prueba"),
            ["Plugins.Misc.SalesChatbot.Test.Diag.Answered"] = ("Answered from", "Respondió desde"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Title"] = ("Current status", "Estado actual"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Visibility"] = ("Visibility", "Visibilidad"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Visible"] = ("Visible to customers", "Visible para clientes"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Hidden"] = ("Hidden — test only", "Oculto — solo prueba"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Mode"] = ("Configured mode", "Modo configurado"),
            ["Plugins.Misc.SalesChatbot.Test.Status.Ai"] = ("Artificial intelligence", "Inteligencia artificial"),
            ["Plugins.Misc.SalesChatbot.Test.Status.AiActive"] = ("Active in this mode", "Activa en este modo"),
            ["Plugins.Misc.SalesChatbot.Test.Status.AiOff"] = ("Rules only, no AI", "Solo reglas, sin IA"),
            ["Plugins.Misc.SalesChatbot.Test.Help.Title"] = ("How this test works", "Cómo funciona esta prueba"),
            ["Plugins.Misc.SalesChatbot.Test.Help.Item1"]
                = ("Type a question or tap a quick reply to start.", "Escribe una pregunta o toca una respuesta rápida para empezar."),
            ["Plugins.Misc.SalesChatbot.Test.Help.Item2"] = ("Switch the mode to compare how each one answers.", "Cambia el modo para comparar cómo responde cada uno."),
            ["Plugins.Misc.SalesChatbot.Test.Help.Item3"]
                = ("Every reply shows a source badge — see where the answer came from.", "Cada respuesta muestra un badge de fuente — mira de dónde salió."),
            ["Plugins.Misc.SalesChatbot.Test.Help.Item4"]
                = ("Nothing is saved: no conversation, lead or trial usage.", "No se guarda nada: ni conversación, ni prospecto, ni consumo de la prueba."),
            ["Plugins.Misc.SalesChatbot.Fields.Enabled"] = ("Show in the store", "Mostrar en la tienda"),
            ["Plugins.Misc.SalesChatbot.Fields.Enabled.Hint"]
                = ("Off: the chatbot is not shown to your customers, but you can configure it and test it from here.",
                   "Apagado: el chatbot no aparece a tus clientes, pero puedes configurarlo y probarlo desde aquí."),
            ["Plugins.Misc.SalesChatbot.Fields.BotName"] = ("Assistant name", "Nombre del asistente"),
            ["Plugins.Misc.SalesChatbot.Fields.BotName.Hint"]
                = ("Shown in the chat header. Leave blank for the default.", "Se muestra en el encabezado del chat. Déjalo en blanco para usar el nombre por defecto."),
            ["Plugins.Misc.SalesChatbot.Fields.EngineSensitivity"] = ("Answer confidence", "Confianza al responder"),
            ["Plugins.Misc.SalesChatbot.Fields.EngineSensitivity.Hint"]
                = ("How sure the assistant must be before answering directly. Cautious asks first more often; "
                   + "eager answers more freely.",
                   "Qué tan seguro debe estar el asistente antes de responder directo. Cauteloso pregunta antes más seguido; "
                   + "decidido responde con más libertad."),
            ["Plugins.Misc.SalesChatbot.Fields.LeadCaptureEnabled"] = ("Capture leads", "Capturar prospectos"),
            ["Plugins.Misc.SalesChatbot.Fields.LeadCaptureEnabled.Hint"]
                = ("Offer a contact form when the assistant cannot help, so no visitor leaves unanswered.",
                   "Ofrece un formulario de contacto cuando el asistente no puede ayudar, para que ningún visitante se vaya sin respuesta."),
            ["Plugins.Misc.SalesChatbot.Fields.LeadNotificationEmail"] = ("Lead notification email", "Correo para prospectos"),
            ["Plugins.Misc.SalesChatbot.Fields.LeadNotificationEmail.Hint"]
                = ("Where new leads are sent. Leave blank to use the store email account.",
                   "A dónde se envían los prospectos nuevos. Déjalo en blanco para usar la cuenta de correo de la tienda."),
            ["Plugins.Misc.SalesChatbot.Fields.HideOnCheckout"] = ("Hide on checkout", "Ocultar en el checkout"),
            ["Plugins.Misc.SalesChatbot.Fields.HideOnCheckout.Hint"]
                = ("Keep the widget out of the checkout pages so nothing distracts a buying customer.",
                   "Mantén el chat fuera de las páginas de pago para no distraer a un cliente que está comprando."),
            ["Plugins.Misc.SalesChatbot.Fields.ConversationRetentionDays"] = ("Conversation retention (days)", "Retención de conversaciones (días)"),
            ["Plugins.Misc.SalesChatbot.Fields.ConversationRetentionDays.Hint"]
                = ("How long conversations are kept before purge (1-3650).", "Cuánto tiempo se conservan las conversaciones antes de depurarse (1-3650)."),
            ["Plugins.Misc.SalesChatbot.Fields.ConversationSessionTimeoutMinutes"] = ("Session timeout (minutes)", "Tiempo de sesión (minutos)"),
            ["Plugins.Misc.SalesChatbot.Fields.ConversationSessionTimeoutMinutes.Hint"]
                = ("Idle minutes after which the visitor's next message starts a new conversation instead of resuming "
                   + "the previous one (5-43200, i.e. up to 30 days).",
                   "Minutos de inactividad tras los cuales el siguiente mensaje del visitante inicia una conversación nueva "
                   + "en vez de continuar la anterior (5-43200, es decir hasta 30 días)."),
            ["Plugins.Misc.SalesChatbot.Fields.PrimaryColor"] = ("Brand color", "Color de marca"),
            ["Plugins.Misc.SalesChatbot.Fields.PrimaryColor.Hint"]
                = ("Hex color (#RRGGBB). Every widget accent derives from it; the text contrast is computed automatically.",
                   "Color hex (#RRGGBB). Todos los acentos del chat derivan de él; el contraste del texto se calcula automáticamente."),
            ["Plugins.Misc.SalesChatbot.Fields.Position"] = ("Position", "Posición"),
            ["Plugins.Misc.SalesChatbot.Fields.Position.Hint"] = ("Screen corner where the launcher floats.", "Esquina de la pantalla donde flota el botón del chat."),
            ["Plugins.Misc.SalesChatbot.Fields.Theme"] = ("Theme", "Tema"),
            ["Plugins.Misc.SalesChatbot.Fields.Theme.Hint"] = ("Auto follows the visitor's system preference.", "Auto sigue la preferencia del sistema del visitante."),
            ["Plugins.Misc.SalesChatbot.Fields.AvatarMode"] = ("Avatar", "Avatar"),
            ["Plugins.Misc.SalesChatbot.Fields.AvatarMode.Hint"]
                = ("The built-in avatar is tinted with your brand color.", "El avatar integrado se tiñe con tu color de marca."),
            ["Plugins.Misc.SalesChatbot.Fields.AvatarPictureId"] = ("Avatar image", "Imagen del avatar"),
            ["Plugins.Misc.SalesChatbot.Fields.AvatarPictureId.Hint"]
                = ("Square image up to 512px (jpg/png/webp). Used when the avatar is set to \"Uploaded image\".",
                   "Imagen cuadrada de hasta 512px (jpg/png/webp). Se usa cuando el avatar es \"Imagen subida\"."),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherText"] = ("Launcher text", "Texto del botón"),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherText.Hint"]
                = ("Short invitation next to the chat button. Leave blank for the default.",
                   "Invitación corta junto al botón del chat. Déjalo en blanco para usar el texto por defecto."),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherEffect"] = ("Attention effect", "Efecto de atención"),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherEffect.Hint"]
                = ("How the chat bubble calls the visitor's attention after the page loads. "
                   + "\"New message\" (a \"1\" badge plus your invitation text) converts best. "
                   + "It stops as soon as the visitor opens the chat.",
                   "Cómo llama la atención la burbuja del chat después de cargar la página. "
                   + "\"Mensaje nuevo\" (un badge \"1\" más tu texto de invitación) es el que más convierte. "
                   + "Se detiene en cuanto el visitante abre el chat."),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherEffectDelaySeconds"] = ("Effect starts after (seconds)", "Iniciar el efecto después de (segundos)"),
            ["Plugins.Misc.SalesChatbot.Fields.LauncherEffectDelaySeconds.Hint"]
                = ("Seconds after the page loads before the effect starts (0-120); 0 starts it immediately. "
                   + "Once the visitor opens the chat it never plays again in that session.",
                   "Segundos tras cargar la página antes de iniciar el efecto (0-120); 0 lo inicia de inmediato. "
                   + "Una vez que el visitante abre el chat, no vuelve a aparecer en esa sesión."),
            ["Plugins.Misc.SalesChatbot.Fields.GreetingMessage"] = ("Greeting", "Saludo"),
            ["Plugins.Misc.SalesChatbot.Fields.GreetingMessage.Hint"] = ("First message of a new conversation. Leave blank for the default.", "Primer mensaje de una conversación nueva. Déjalo en blanco para usar el saludo por defecto."),
            ["Plugins.Misc.SalesChatbot.Fields.QuickReplies"] = ("Quick replies", "Respuestas rápidas"),
            ["Plugins.Misc.SalesChatbot.Fields.QuickReplies.Hint"]
                = ("Buttons offered with the greeting, one per line (up to 6, 30 characters each). Leave blank for the defaults.",
                   "Botones que acompañan al saludo, uno por línea (hasta 6, de 30 caracteres). Déjalo en blanco para usar los de por defecto."),
            ["Plugins.Misc.SalesChatbot.Fields.AutoOpenDelaySeconds"] = ("Auto-open after (seconds)", "Abrir solo después de (segundos)"),
            ["Plugins.Misc.SalesChatbot.Fields.AutoOpenDelaySeconds.Hint"]
                = ("Opens the chat by itself once per session after this delay. 0 disables it.",
                   "Abre el chat solo una vez por sesión tras esta espera. 0 lo desactiva."),
            ["Plugins.Misc.SalesChatbot.Fields.ShowOnPages"] = ("Show on", "Mostrar en"),
            ["Plugins.Misc.SalesChatbot.Fields.ShowOnPages.Hint"]
                = ("Which pages render the widget. \"Hide on checkout\" wins when the two disagree.",
                   "En qué páginas se muestra el chat. \"Ocultar en el checkout\" gana cuando difieren."),
            ["Plugins.Misc.SalesChatbot.Fields.OperationMode"] = ("Operation mode", "Modo de operación"),
            ["Plugins.Misc.SalesChatbot.Fields.OperationMode.Hint"]
                = ("How the assistant answers: without AI (knowledge base and catalog only), mixed (AI takes only what the rules cannot answer — recommended) or AI first (AI answers everything except exact matches).",
                   "Cómo responde el asistente: sin IA (solo base de conocimiento y catálogo), mixto (la IA toma solo lo que las reglas no saben responder — recomendado) o IA primero (la IA responde todo salvo las coincidencias exactas)."),
            ["Plugins.Misc.SalesChatbot.Configure.Ai.NoKeyWarning"]
                = ("Without an API key the AI will not answer; the assistant keeps answering from your knowledge base.",
                   "Sin clave de API la IA no responderá; el asistente seguirá contestando desde tu base de conocimiento."),
            ["Plugins.Misc.SalesChatbot.Fields.AiProvider"] = ("Provider", "Proveedor"),
            ["Plugins.Misc.SalesChatbot.Fields.AiProvider.Hint"] = ("Claude (recommended) or any OpenAI-compatible endpoint.", "Claude (recomendado) o cualquier endpoint compatible con OpenAI."),
            ["Plugins.Misc.SalesChatbot.Fields.AiModelId"] = ("Model", "Modelo"),
            ["Plugins.Misc.SalesChatbot.Fields.AiModelId.Hint"] = ("Model identifier used for answers.", "Identificador del modelo usado para responder."),
            ["Plugins.Misc.SalesChatbot.Fields.AiApiKey"] = ("API key", "Clave de API"),
            ["Plugins.Misc.SalesChatbot.Fields.AiApiKey.Hint"]
                = ("Your provider API key. Stored encrypted and never shown again; leave blank to keep the current one.",
                   "La clave de API de tu proveedor. Se guarda cifrada y no vuelve a mostrarse; déjala en blanco para conservar la actual."),
            ["Plugins.Misc.SalesChatbot.Fields.AiApiKey.Set"] = ("Configured ••••••••", "Configurada ••••••••"),
            ["Plugins.Misc.SalesChatbot.Fields.AiBaseUrl"] = ("Base URL", "URL base"),
            ["Plugins.Misc.SalesChatbot.Fields.AiBaseUrl.Hint"]
                = ("Only for OpenAI-compatible providers (https). Ignored for Claude.",
                   "Solo para proveedores compatibles con OpenAI (https). Se ignora con Claude."),
            ["Plugins.Misc.SalesChatbot.Fields.AiTone"] = ("Tone", "Tono"),
            ["Plugins.Misc.SalesChatbot.Fields.AiTone.Hint"] = ("How the AI voice sounds.", "Cómo suena la voz de la IA."),
            ["Plugins.Misc.SalesChatbot.Fields.AiSystemPromptExtra"] = ("About your business", "Sobre tu negocio"),
            ["Plugins.Misc.SalesChatbot.Fields.AiSystemPromptExtra.Hint"]
                = ("Optional facts appended to the fixed instructions (who you are, what you sell). The safety rules cannot be overridden.",
                   "Datos opcionales que se anexan a las instrucciones fijas (quién eres, qué vendes). Las reglas de seguridad no se pueden alterar."),
            ["Plugins.Misc.SalesChatbot.Fields.DailyAiMessageCap"] = ("Daily AI message cap", "Tope diario de mensajes con IA"),
            ["Plugins.Misc.SalesChatbot.Fields.DailyAiMessageCap.Hint"]
                = ("Beyond it the assistant answers from your knowledge base only. 0 = no cap.",
                   "Al superarlo el asistente responde solo desde tu base de conocimiento. 0 = sin tope."),
            ["Plugins.Misc.SalesChatbot.Fields.MonthlySpendCapUsd"] = ("Monthly AI spend cap (USD)", "Tope mensual de gasto en IA (USD)"),
            ["Plugins.Misc.SalesChatbot.Fields.MonthlySpendCapUsd.Hint"]
                = ("Estimated cap; on reaching it the selected action applies.", "Tope estimado; al alcanzarlo se aplica la acción elegida."),
            ["Plugins.Misc.SalesChatbot.Fields.SpendCapAction"] = ("On reaching the cap", "Al alcanzar el tope"),
            ["Plugins.Misc.SalesChatbot.Fields.SpendCapAction.Hint"]
                = ("What happens when the monthly spend cap is reached.", "Qué sucede cuando se alcanza el tope de gasto mensual."),
            ["Plugins.Misc.SalesChatbot.Fields.AiTemperature"] = ("Creativity", "Creatividad"),
            ["Plugins.Misc.SalesChatbot.Fields.AiTemperature.Hint"]
                = ("0.0-1.0. Lower stays closer to your facts (recommended); higher is more free.",
                   "0.0-1.0. Más bajo se apega a tus datos (recomendado); más alto es más libre."),
            ["Plugins.Misc.SalesChatbot.Fields.AiMaxOutputTokens"] = ("Max answer length (tokens)", "Longitud máxima de respuesta (tokens)"),
            ["Plugins.Misc.SalesChatbot.Fields.AiMaxOutputTokens.Hint"]
                = ("Upper bound on the AI answer length (64-1500). Lower is cheaper.",
                   "Límite de longitud de la respuesta de la IA (64-1500). Más bajo es más barato."),
            ["Plugins.Misc.SalesChatbot.Fields.AiTimeoutSeconds"] = ("AI response timeout (seconds)", "Tiempo de espera de la IA (segundos)"),
            ["Plugins.Misc.SalesChatbot.Fields.AiTimeoutSeconds.Hint"]
                = ("How long to wait for the AI before answering from your knowledge base instead (3-60). Raise it if your model is slow.",
                   "Cuánto esperar a la IA antes de responder desde tu base de conocimiento (3-60). Súbelo si tu modelo es lento."),
            ["Plugins.Misc.SalesChatbot.Fields.AiMaxTurnsHistory"] = ("Conversation memory (turns)", "Memoria de conversación (turnos)"),
            ["Plugins.Misc.SalesChatbot.Fields.AiMaxTurnsHistory.Hint"]
                = ("How many prior turns the AI sees for context (0-20). More context costs more.",
                   "Cuántos turnos previos ve la IA como contexto (0-20). Más contexto cuesta más."),
            ["Plugins.Misc.SalesChatbot.Fields.RateLimitMessagesPerMinute"] = ("Messages per minute", "Mensajes por minuto"),
            ["Plugins.Misc.SalesChatbot.Fields.RateLimitMessagesPerMinute.Hint"]
                = ("Per-conversation pace (1-120). Protects against flooding.", "Ritmo por conversación (1-120). Protege contra inundación de mensajes."),
            ["Plugins.Misc.SalesChatbot.Fields.MaxMessagesPerConversation"] = ("Messages per conversation", "Mensajes por conversación"),
            ["Plugins.Misc.SalesChatbot.Fields.MaxMessagesPerConversation.Hint"]
                = ("Hard cap per conversation (5-500).", "Tope duro por conversación (5-500)."),
            ["Plugins.Misc.SalesChatbot.Fields.MaxMessageLength"] = ("Message length limit", "Longitud máxima del mensaje"),
            ["Plugins.Misc.SalesChatbot.Fields.MaxMessageLength.Hint"]
                = ("Longest visitor message accepted (20-4000 characters).", "Mensaje más largo aceptado (20-4000 caracteres)."),
            ["Plugins.Misc.SalesChatbot.Fields.HoneypotEnabled"] = ("Bot honeypot", "Trampa antibots"),
            ["Plugins.Misc.SalesChatbot.Fields.HoneypotEnabled.Hint"]
                = ("A hidden field that catches spam bots on the lead form. Invisible to humans.", "Un campo oculto que atrapa bots de spam en el formulario de prospectos. Invisible para humanos."),
            ["Plugins.Misc.SalesChatbot.Fields.ContentFilterWords"] = ("Blocked words", "Palabras bloqueadas"),
            ["Plugins.Misc.SalesChatbot.Fields.ContentFilterWords.Hint"]
                = ("One per line. A message containing one gets a neutral reply. Leave blank to use the built-in list.",
                   "Una por línea. Un mensaje que contenga alguna recibe una respuesta neutra. Déjalo en blanco para usar la lista integrada."),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyLeadByEmail"] = ("Email me new leads", "Avisarme por correo de prospectos nuevos"),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyLeadByEmail.Hint"]
                = ("Send an email to the store owner whenever a visitor leaves their contact details.",
                   "Envía un correo al dueño de la tienda cada vez que un visitante deja sus datos."),
            ["Plugins.Misc.SalesChatbot.Fields.LeadNotificationLanguageId"] = ("Notification language", "Idioma de las notificaciones"),
            ["Plugins.Misc.SalesChatbot.Fields.LeadNotificationLanguageId.Hint"]
                = ("Language of the owner emails. Default: the store admin language.", "Idioma de los correos al dueño. Por defecto: el idioma administrador de la tienda."),
            ["Plugins.Misc.SalesChatbot.Fields.LeadNotificationLanguageId.Default"] = ("Store default", "El de la tienda"),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnSpendCap"] = ("Warn me at the spend cap", "Avisarme al llegar al tope de gasto"),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnSpendCap.Hint"]
                = ("Email me when the monthly AI spend cap is reached and the assistant stops using AI.",
                   "Envíame un correo cuando se alcance el tope mensual de gasto en IA y el asistente deje de usar IA."),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnAiDown"] = ("Warn me if AI fails", "Avisarme si la IA falla"),
            ["Plugins.Misc.SalesChatbot.Fields.NotifyAdminOnAiDown.Hint"]
                = ("Email me when the AI provider keeps failing so the assistant falls back to your knowledge base.",
                   "Envíame un correo cuando el proveedor de IA falle repetidamente y el asistente use tu base de conocimiento."),
            ["Plugins.Misc.SalesChatbot.Fields.AdminNotificationEmail"] = ("Alerts email", "Correo para alertas"),
            ["Plugins.Misc.SalesChatbot.Fields.AdminNotificationEmail.Hint"]
                = ("Where AI alerts are sent. Leave blank to use the store email account.",
                   "A dónde se envían las alertas de IA. Déjalo en blanco para usar la cuenta de correo de la tienda."),
            ["Plugins.Misc.SalesChatbot.Fields.AdminNotificationCooldownMinutes"] = ("Minutes between alerts", "Minutos entre alertas"),
            ["Plugins.Misc.SalesChatbot.Fields.AdminNotificationCooldownMinutes.Hint"]
                = ("Minimum time between two alerts of the same kind (5-1440), to avoid a flood.",
                   "Tiempo mínimo entre dos alertas del mismo tipo (5-1440), para evitar una avalancha."),
            // Enum display names
            ["Plugins.Misc.SalesChatbot.Option.Sensitivity.Low"] = ("Cautious (asks first)", "Cauteloso (pregunta antes)"),
            ["Plugins.Misc.SalesChatbot.Option.Sensitivity.Medium"] = ("Balanced (recommended)", "Equilibrado (recomendado)"),
            ["Plugins.Misc.SalesChatbot.Option.Sensitivity.High"] = ("Eager (answers more)", "Decidido (responde más)"),
            ["Plugins.Misc.SalesChatbot.Option.Position.Right"] = ("Bottom right", "Abajo a la derecha"),
            ["Plugins.Misc.SalesChatbot.Option.Position.Left"] = ("Bottom left", "Abajo a la izquierda"),
            ["Plugins.Misc.SalesChatbot.Option.Theme.Auto"] = ("Auto", "Automático"),
            ["Plugins.Misc.SalesChatbot.Option.Theme.Light"] = ("Light", "Claro"),
            ["Plugins.Misc.SalesChatbot.Option.Theme.Dark"] = ("Dark", "Oscuro"),
            ["Plugins.Misc.SalesChatbot.Option.AvatarMode.Default"] = ("Built-in", "Integrado"),
            ["Plugins.Misc.SalesChatbot.Option.AvatarMode.Upload"] = ("Uploaded image", "Imagen subida"),
            ["Plugins.Misc.SalesChatbot.Option.ShowOnPages.All"] = ("All pages", "Todas las páginas"),
            ["Plugins.Misc.SalesChatbot.Option.ShowOnPages.AllButCheckout"] = ("All pages except checkout", "Todas menos el checkout"),
            ["Plugins.Misc.SalesChatbot.Option.ShowOnPages.Catalog"] = ("Home, catalog and product pages", "Inicio, catálogo y producto"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.None"] = ("None", "Ninguno"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.NewMessage"] = ("New message (recommended)", "Mensaje nuevo (recomendado)"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Pulse"] = ("Pulse", "Pulso"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Halo"] = ("Halo", "Halo"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Breathing"] = ("Breathing", "Respiración"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Bounce"] = ("Bounce", "Rebote"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Wiggle"] = ("Wiggle", "Meneo"),
            ["Plugins.Misc.SalesChatbot.Option.LauncherEffect.Ripple"] = ("Ripple", "Ondas"),
            ["Plugins.Misc.SalesChatbot.Option.OperationMode.RulesOnly"] = ("Without AI (free)", "Sin IA (gratis)"),
            ["Plugins.Misc.SalesChatbot.Option.OperationMode.Mixed"] = ("Mixed (recommended)", "Mixto (recomendado)"),
            ["Plugins.Misc.SalesChatbot.Option.OperationMode.AiFirst"] = ("AI first (more natural, higher cost)", "IA primero (más natural, más costo)"),
            ["Plugins.Misc.SalesChatbot.Option.AiProvider.Claude"] = ("Claude (Anthropic)", "Claude (Anthropic)"),
            ["Plugins.Misc.SalesChatbot.Option.AiProvider.OpenAiCompatible"] = ("OpenAI-compatible", "Compatible con OpenAI"),
            ["Plugins.Misc.SalesChatbot.Option.AiTone.Friendly"] = ("Friendly", "Cercano"),
            ["Plugins.Misc.SalesChatbot.Option.AiTone.Formal"] = ("Formal", "Formal"),
            ["Plugins.Misc.SalesChatbot.Option.SpendCapAction.Degrade"] = ("Answer without AI", "Responder sin IA"),
            ["Plugins.Misc.SalesChatbot.Option.SpendCapAction.Pause"] = ("Pause AI until next month", "Pausar la IA hasta el mes siguiente"),
            ["Plugins.Misc.SalesChatbot.Option.Category.General"] = ("General", "General"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Shipping"] = ("Shipping", "Envíos"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Payments"] = ("Payments", "Pagos"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Returns"] = ("Returns", "Devoluciones"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Orders"] = ("Orders", "Pedidos"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Billing"] = ("Billing", "Facturación"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Products"] = ("Products", "Productos"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Contact"] = ("Contact", "Contacto"),
            ["Plugins.Misc.SalesChatbot.Option.Category.Hours"] = ("Business hours", "Horarios"),
            ["Plugins.Misc.SalesChatbot.Option.LeadStatus.New"] = ("New", "Nuevo"),
            ["Plugins.Misc.SalesChatbot.Option.LeadStatus.Contacted"] = ("Contacted", "Contactado"),
            ["Plugins.Misc.SalesChatbot.Option.LeadStatus.Closed"] = ("Closed", "Cerrado"),
            ["Plugins.Misc.SalesChatbot.Option.All"] = ("All", "Todos"),

            // Onboarding center
            ["Plugins.Misc.SalesChatbot.Onboarding.Title"] = ("Getting started", "Primeros pasos"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Intro"]
                = ("Your sales assistant works out of the box. Two steps make it live; the rest is polish.",
                   "Tu asistente de ventas funciona desde el primer momento. Con dos pasos queda en línea; el resto es pulido."),
            ["Plugins.Misc.SalesChatbot.Onboarding.UsableBanner"]
                = ("Your chatbot is live — visitors can already ask it questions.",
                   "Tu chatbot está en línea — los visitantes ya pueden hacerle preguntas."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Optional"] = ("Optional", "Opcional"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Done"] = ("Done", "Listo"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Pending"] = ("Pending", "Pendiente"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step1.Title"] = ("Turn on the chatbot", "Enciende el chatbot"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step1.Text"]
                = ("Enable the widget so the chat bubble appears on your store.",
                   "Activa el widget para que la burbuja del chat aparezca en tu tienda."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step1.Action"] = ("Open configuration", "Abrir configuración"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step2.Title"] = ("Review your answers", "Revisa tus respuestas"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step2.Text"]
                = ("We pre-loaded common sales questions (shipping, payments, returns…). Adjust the texts so they speak for YOUR store.",
                   "Precargamos preguntas comunes de venta (envíos, pagos, devoluciones…). Ajusta los textos para que hablen por TU tienda."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step2.Action"] = ("Open knowledge base", "Abrir base de conocimiento"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step2.MarkReviewed"] = ("I reviewed them", "Ya las revisé"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step2.Reviewed"] = ("Marked as reviewed.", "Marcadas como revisadas."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step3.Title"] = ("Make it yours", "Dale tu cara"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step3.Text"]
                = ("Name, brand color, greeting and quick replies.", "Nombre, color de marca, saludo y respuestas rápidas."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step3.Action"] = ("Open appearance", "Abrir apariencia"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step4.Title"] = ("Connect AI", "Conecta la IA"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step4.Text"]
                = ("Paste your own API key, pick a model and test the connection. The assistant then answers tricky questions with "
                + "AI, grounded on your knowledge base.",
                   "Pega tu propia clave de API, elige un modelo y prueba la conexión. El asistente responderá las preguntas "
                + "difíciles con IA, siempre apegado a tu base de conocimiento."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step4.Action"] = ("Open AI settings", "Abrir configuración de IA"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step5.Title"] = ("Capture customers", "Captura clientes"),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step5.Text"]
                = ("When the assistant cannot help it offers a contact form, and you get each lead by email.",
                   "Cuando el asistente no puede ayudar ofrece un formulario de contacto, y cada prospecto te llega por correo."),
            ["Plugins.Misc.SalesChatbot.Onboarding.Step5.Action"] = ("Open notifications", "Abrir notificaciones"),

            // Knowledge base
            ["Plugins.Misc.SalesChatbot.Knowledge.List.Title"] = ("Knowledge base", "Base de conocimiento"),
            ["Plugins.Misc.SalesChatbot.Knowledge.List.Intro"]
                = ("Everything your assistant knows how to answer. Use \"Try it\" inside an entry to see exactly what a visitor would get.",
                   "Todo lo que tu asistente sabe responder. Usa \"Probar\" dentro de una entrada para ver exactamente qué recibiría un visitante."),
            ["Plugins.Misc.SalesChatbot.Knowledge.AddNew"] = ("Add answer", "Agregar respuesta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.EditTitle"] = ("Edit answer", "Editar respuesta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.BackToList"] = ("back to knowledge base", "volver a la base de conocimiento"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Added"] = ("The answer was added.", "La respuesta se agregó."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Updated"] = ("The answer was updated.", "La respuesta se actualizó."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Deleted"] = ("The answer was deleted.", "La respuesta se eliminó."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Delete.Confirm"]
                = ("Delete this answer? The assistant will stop using it immediately.",
                   "¿Eliminar esta respuesta? El asistente dejará de usarla de inmediato."),
            ["Plugins.Misc.SalesChatbot.Knowledge.TrialLimit"]
                = ("You reached the free trial limit of {0} active answers, so this one was saved as INACTIVE. Get a license to activate unlimited answers.",
                   "Alcanzaste el límite de {0} respuestas activas de la prueba gratis, así que esta se guardó INACTIVA. Obtén una licencia para activar respuestas ilimitadas."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Search.Keywords"] = ("Search", "Buscar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Search.Keywords.Hint"] = ("Searches question and keywords.", "Busca en la pregunta y las palabras clave."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Search.Category"] = ("Category", "Categoría"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Search.Active"] = ("Active", "Activas"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Question"] = ("Question", "Pregunta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Question.Hint"]
                = ("The question as a customer would ask it. It also counts as a match phrase.",
                   "La pregunta tal como la haría un cliente. También cuenta como frase de coincidencia."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.AnswerHtml"] = ("Answer", "Respuesta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.AnswerHtml.Hint"]
                = ("What the assistant replies. Basic formatting and links are allowed; anything unsafe is stripped on save.",
                   "Lo que responde el asistente. Se permite formato básico y ligas; cualquier cosa insegura se elimina al guardar."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Keywords"] = ("Keywords", "Palabras clave"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Keywords.Hint"]
                = ("Words that trigger this answer, separated by commas. Whole words only — \"pago\" will not match \"pagoda\".",
                   "Palabras que disparan esta respuesta, separadas por comas. Palabras completas — \"pago\" no coincide con \"pagoda\"."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Synonyms"] = ("Synonyms", "Sinónimos"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Synonyms.Hint"]
                = ("Alternative words that count like keywords, separated by commas.", "Palabras alternativas que cuentan como palabras clave, separadas por comas."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Buttons"] = ("Buttons", "Botones"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Buttons.Hint"] = ("Up to 5 action buttons shown under the answer.", "Hasta 5 botones de acción bajo la respuesta."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Category"] = ("Category", "Categoría"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Language"] = ("Language", "Idioma"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Language.Hint"]
                = ("Which language this answer serves. \"All languages\" matches everyone.", "En qué idioma sirve esta respuesta. \"Todos los idiomas\" atiende a todos."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Language.All"] = ("All languages", "Todos los idiomas"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Active"] = ("Active", "Activa"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.Active.Hint"]
                = ("Only active answers participate in matching.", "Solo las respuestas activas participan en las coincidencias."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.DisplayOrder"] = ("Display order", "Orden"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Fields.DisplayOrder.Hint"]
                = ("Tie-breaker between equally scored answers (lower wins).", "Desempate entre respuestas con la misma puntuación (gana el menor)."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Label"] = ("Label", "Etiqueta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Action"] = ("Action", "Acción"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Value"] = ("Value", "Valor"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Add"] = ("Add button", "Agregar botón"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Remove"] = ("Remove", "Quitar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Action.Url"] = ("Open URL", "Abrir URL"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Action.Postback"] = ("Ask another question", "Hacer otra pregunta"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Action.Lead"] = ("Open contact form", "Abrir formulario de contacto"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Buttons.Value.Hint"]
                = ("URL for \"Open URL\"; the question text for \"Ask another question\"; empty for the contact form.",
                   "URL para \"Abrir URL\"; el texto de la pregunta para \"Hacer otra pregunta\"; vacío para el formulario de contacto."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Title"] = ("Try it", "Probar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Hint"]
                = ("Type a question as a customer would and see exactly what the assistant answers, with its confidence and source.",
                   "Escribe una pregunta como la haría un cliente y ve exactamente qué responde el asistente, con su confianza y fuente."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Placeholder"] = ("e.g. do you ship to Monterrey?", "ej. ¿hacen envíos a Monterrey?"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Button"] = ("Test", "Probar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Band"] = ("Behavior", "Comportamiento"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Score"] = ("Confidence", "Confianza"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Source"] = ("Source", "Fuente"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Winner"] = ("Matched answer", "Respuesta ganadora"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Candidates"] = ("Close candidates", "Candidatas cercanas"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Result.Answer"] = ("The assistant would reply", "El asistente respondería"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Band.Auto"] = ("Answers directly", "Responde directo"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Band.Disambiguation"] = ("Asks to confirm", "Pregunta para confirmar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Band.Fallback"] = ("Falls back (products/lead)", "Cae al plan B (productos/prospecto)"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Error"] = ("The test could not run. Try again.", "No se pudo ejecutar la prueba. Intenta de nuevo."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.AiButton"] = ("Try with AI", "Probar con IA"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.Title"] = ("AI answer", "Respuesta con IA"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.Tokens"] = ("Tokens in/out", "Tokens entrada/salida"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.Cost"] = ("Est. cost", "Costo est."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.NotEnabled"]
                = ("AI answers are off. Turn them on in the configuration to preview.", "Las respuestas con IA están apagadas. Actívalas en la configuración para previsualizar."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.NoApiKey"] = ("No API key is configured yet.", "Aún no hay una clave de API configurada."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.DailyCapReached"] = ("The daily AI message cap has been reached.", "Se alcanzó el tope diario de mensajes con IA."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.SpendCapReached"] = ("The monthly AI spend cap has been reached.", "Se alcanzó el tope mensual de gasto en IA."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Tester.Ai.ProviderError"] = ("The AI provider did not respond. Check the connection.", "El proveedor de IA no respondió. Revisa la conexión."),
            ["Plugins.Misc.SalesChatbot.Knowledge.ExportCsv"] = ("Export CSV", "Exportar CSV"),
            ["Plugins.Misc.SalesChatbot.Knowledge.ImportCsv"] = ("Import CSV", "Importar CSV"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.Title"] = ("Import knowledge from CSV", "Importar conocimiento desde CSV"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.Hint"]
                = ("Rows are matched by Question + LanguageCode: existing answers are updated, new ones created. Use the export as a template.",
                   "Las filas se identifican por Pregunta + Idioma: las respuestas existentes se actualizan, las nuevas se crean. Usa la exportación como plantilla."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.Button"] = ("Import", "Importar"),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.NoFile"] = ("Pick a CSV file first.", "Primero elige un archivo CSV."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.Success"]
                = ("Import finished: {0} created, {1} updated, {2} skipped.", "Importación terminada: {0} creadas, {1} actualizadas, {2} omitidas."),
            ["Plugins.Misc.SalesChatbot.Knowledge.Import.RowErrors"] = ("Skipped rows: {0}", "Filas omitidas: {0}"),

            // Conversations
            ["Plugins.Misc.SalesChatbot.Conversation.List.Title"] = ("Conversations", "Conversaciones"),
            ["Plugins.Misc.SalesChatbot.Conversation.List.Intro"]
                = ("Every chat your assistant has held. Open one to read the transcript and see where each answer came from.",
                   "Cada chat que ha atendido tu asistente. Abre uno para leer la transcripción y ver de dónde salió cada respuesta."),
            ["Plugins.Misc.SalesChatbot.Conversation.Search.From"] = ("Started from", "Iniciadas desde"),
            ["Plugins.Misc.SalesChatbot.Conversation.Search.To"] = ("Started until", "Iniciadas hasta"),
            ["Plugins.Misc.SalesChatbot.Conversation.Fields.StartedOn"] = ("Started", "Inicio"),
            ["Plugins.Misc.SalesChatbot.Conversation.Fields.LastMessage"] = ("Last message", "Último mensaje"),
            ["Plugins.Misc.SalesChatbot.Conversation.Fields.Messages"] = ("Messages", "Mensajes"),
            ["Plugins.Misc.SalesChatbot.Conversation.Fields.Customer"] = ("Customer", "Cliente"),
            ["Plugins.Misc.SalesChatbot.Conversation.Anonymous"] = ("Visitor", "Visitante"),
            ["Plugins.Misc.SalesChatbot.Conversation.View.Title"] = ("Conversation", "Conversación"),
            ["Plugins.Misc.SalesChatbot.Conversation.BackToList"] = ("back to conversations", "volver a conversaciones"),
            ["Plugins.Misc.SalesChatbot.Conversation.Deleted"] = ("The conversation was deleted.", "La conversación se eliminó."),
            ["Plugins.Misc.SalesChatbot.Conversation.Delete.Confirm"]
                = ("Delete this conversation and its messages?", "¿Eliminar esta conversación y sus mensajes?"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.User"] = ("Visitor", "Visitante"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.Rule"] = ("Knowledge base", "Base de conocimiento"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.Product"] = ("Catalog", "Catálogo"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.Disambiguation"] = ("Clarification", "Aclaración"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.Fallback"] = ("Fallback", "Plan B"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.System"] = ("System", "Sistema"),
            ["Plugins.Misc.SalesChatbot.Conversation.Source.Ai"] = ("AI", "IA"),
            ["Plugins.Misc.SalesChatbot.Conversation.AiUsage"]
                = ("{0} in / {1} out tokens · ~${2} USD (estimate)", "{0} in / {1} out tokens · ~${2} USD (estimado)"),

            // Unanswered questions
            ["Plugins.Misc.SalesChatbot.Menu.Unanswered"] = ("Unanswered questions", "Preguntas sin respuesta"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Title"] = ("Unanswered questions", "Preguntas sin respuesta"),
            ["Plugins.Misc.SalesChatbot.Unanswered.List.Intro"]
                = ("Questions your assistant could not answer, grouped by wording and sorted by how often they come up. "
                   + "Create an answer for the frequent ones and the gap disappears for every future visitor.",
                   "Preguntas que tu asistente no pudo responder, agrupadas por redacción y ordenadas por frecuencia. "
                   + "Crea una respuesta para las más frecuentes y el hueco desaparece para todos los visitantes futuros."),
            ["Plugins.Misc.SalesChatbot.Unanswered.Search.From"] = ("Asked from", "Preguntadas desde"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Search.To"] = ("Asked until", "Preguntadas hasta"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Fields.Question"] = ("Question", "Pregunta"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Fields.TimesAsked"] = ("Times asked", "Veces preguntada"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Fields.LastAskedOn"] = ("Last asked", "Última vez"),
            ["Plugins.Misc.SalesChatbot.Unanswered.Fields.Action"] = ("Action", "Acción"),
            ["Plugins.Misc.SalesChatbot.Unanswered.CreateAnswer"] = ("Create answer", "Crear respuesta"),

            // Leads
            ["Plugins.Misc.SalesChatbot.Lead.List.Title"] = ("Leads", "Prospectos"),
            ["Plugins.Misc.SalesChatbot.Lead.List.Intro"]
                = ("Visitors who left their contact details in the chat. Follow up while the interest is fresh.",
                   "Visitantes que dejaron sus datos en el chat. Da seguimiento mientras el interés está fresco."),
            ["Plugins.Misc.SalesChatbot.Lead.Search.Keywords"] = ("Search", "Buscar"),
            ["Plugins.Misc.SalesChatbot.Lead.Search.Status"] = ("Status", "Estado"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.Name"] = ("Name", "Nombre"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.Email"] = ("Email", "Correo"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.Phone"] = ("Phone", "Teléfono"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.Message"] = ("Message", "Mensaje"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.Status"] = ("Status", "Estado"),
            ["Plugins.Misc.SalesChatbot.Lead.Fields.CreatedOn"] = ("Received", "Recibido"),
            ["Plugins.Misc.SalesChatbot.Lead.Actions"] = ("Actions", "Acciones"),
            ["Plugins.Misc.SalesChatbot.Lead.ExportCsv"] = ("Export CSV", "Exportar CSV"),
            ["Plugins.Misc.SalesChatbot.Lead.Updated"] = ("The lead was updated.", "El prospecto se actualizó."),
            ["Plugins.Misc.SalesChatbot.Lead.Deleted"] = ("The lead was deleted.", "El prospecto se eliminó."),
            ["Plugins.Misc.SalesChatbot.Lead.Delete.Confirm"] = ("Delete this lead?", "¿Eliminar este prospecto?"),

            // Lead notification email (sent to the store owner)
            ["Plugins.Misc.SalesChatbot.Lead.Email.Subject"]
                = ("[{0}] New lead from the chat: {1}", "[{0}] Nuevo prospecto desde el chat: {1}"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.Heading"] = ("New lead from your sales chatbot", "Nuevo prospecto desde tu chatbot de ventas"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.Name"] = ("Name", "Nombre"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.EmailLabel"] = ("Email", "Correo"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.Phone"] = ("Phone", "Teléfono"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.Message"] = ("Message", "Mensaje"),
            ["Plugins.Misc.SalesChatbot.Lead.Email.Footer"] = ("Sent by the Sales Chatbot of {0}.", "Enviado por el Sales Chatbot de {0}."),

            // AI budget alerts (sent to the store owner)
            ["Plugins.Misc.SalesChatbot.Notify.SpendCap.Subject"]
                = ("[{0}] Sales Chatbot: monthly AI spend cap reached", "[{0}] Sales Chatbot: se alcanzó el tope mensual de gasto en IA"),
            ["Plugins.Misc.SalesChatbot.Notify.SpendCap.Body"]
                = ("Your Sales Chatbot reached its monthly AI spend cap at {0}. The assistant keeps working and answers from your "
                   + "knowledge base; AI resumes next month or when you raise the cap.",
                   "Tu Sales Chatbot alcanzó su tope mensual de gasto en IA en {0}. El asistente sigue funcionando y responde desde "
                   + "tu base de conocimiento; la IA se reanuda el próximo mes o cuando subas el tope."),
            ["Plugins.Misc.SalesChatbot.Notify.AiDown.Subject"]
                = ("[{0}] Sales Chatbot: AI provider not responding", "[{0}] Sales Chatbot: el proveedor de IA no responde"),
            ["Plugins.Misc.SalesChatbot.Notify.AiDown.Body"]
                = ("The AI provider of your Sales Chatbot at {0} failed several times in a row. The assistant keeps working from "
                   + "your knowledge base. Check your API key and provider status.",
                   "El proveedor de IA de tu Sales Chatbot en {0} falló varias veces seguidas. El asistente sigue funcionando desde "
                   + "tu base de conocimiento. Revisa tu clave de API y el estado del proveedor."),

            // Storefront widget
            ["Plugins.Misc.SalesChatbot.Widget.BotNameDefault"] = ("Assistant", "Asistente"),
            ["Plugins.Misc.SalesChatbot.Widget.LauncherTextDefault"] = ("Need help?", "¿Te ayudo?"),
            ["Plugins.Misc.SalesChatbot.Widget.GreetingDefault"]
                = ("Hi! I'm here to help you find what you need — shipping, payments or any product question.",
                   "¡Hola! Estoy para ayudarte a encontrar lo que necesitas — envíos, pagos o cualquier duda de productos."),
            ["Plugins.Misc.SalesChatbot.Widget.QuickRepliesDefault"] = ("Browse products\nShipping\nPayments\nTalk to someone",
                                                                        "Ver productos\nEnvíos\nPagos\nHablar con alguien"),
            ["Plugins.Misc.SalesChatbot.Widget.Online"] = ("Online", "En línea"),
            ["Plugins.Misc.SalesChatbot.Widget.OpenChat"] = ("Open chat", "Abrir chat"),
            ["Plugins.Misc.SalesChatbot.Widget.CloseChat"] = ("Close chat", "Cerrar chat"),
            ["Plugins.Misc.SalesChatbot.Widget.Placeholder"] = ("Type your question…", "Escribe tu pregunta…"),
            ["Plugins.Misc.SalesChatbot.Widget.Send"] = ("Send", "Enviar"),
            ["Plugins.Misc.SalesChatbot.Widget.Typing"] = ("The assistant is typing", "El asistente está escribiendo"),
            ["Plugins.Misc.SalesChatbot.Widget.Watermark"] = ("Powered by Sales Chatbot", "Powered by Sales Chatbot"),
            ["Plugins.Misc.SalesChatbot.Widget.Error"] = ("Something went wrong. Please try again.", "Algo salió mal. Intenta de nuevo, por favor."),
            ["Plugins.Misc.SalesChatbot.Widget.TooFast"] = ("You are sending messages very quickly — give me a second and try again.",
                                                            "Estás enviando mensajes muy rápido — dame un segundo e intenta de nuevo."),
            ["Plugins.Misc.SalesChatbot.Widget.TooLong"] = ("That message is too long. Could you summarize it?", "Ese mensaje es demasiado largo. ¿Podrías resumirlo?"),
            ["Plugins.Misc.SalesChatbot.Widget.ConversationFull"]
                = ("This conversation reached its length limit. Please leave us your details and we will follow up personally.",
                   "Esta conversación llegó a su límite. Déjanos tus datos y te damos seguimiento personal."),
            ["Plugins.Misc.SalesChatbot.Widget.Unavailable"] = ("The assistant is taking a break right now. Leave us your details and we will get back to you.",
                                                                "El asistente está tomando un descanso. Déjanos tus datos y te contactamos."),
            ["Plugins.Misc.SalesChatbot.Widget.Disambiguation.Prompt"] = ("Did you mean…?", "¿Te refieres a…?"),
            ["Plugins.Misc.SalesChatbot.Widget.Disambiguation.Other"] = ("Something else", "Otra cosa"),
            ["Plugins.Misc.SalesChatbot.Widget.Products.Intro"] = ("Here is what I found in our catalog:", "Esto encontré en nuestro catálogo:"),
            ["Plugins.Misc.SalesChatbot.Widget.Products.CallForPrice"] = ("Ask for price", "Consultar precio"),
            ["Plugins.Misc.SalesChatbot.Widget.Products.NoResults"]
                = ("I could not find that in our catalog. Leave me your details and someone from our team will help you.",
                   "No encontré eso en nuestro catálogo. Déjame tus datos y alguien de nuestro equipo te ayuda."),
            ["Plugins.Misc.SalesChatbot.Widget.Fallback.NoMatch"]
                = ("I do not have an answer for that yet. Would you like to leave your details so a person follows up?",
                   "Todavía no tengo una respuesta para eso. ¿Quieres dejar tus datos para que una persona te dé seguimiento?"),
            ["Plugins.Misc.SalesChatbot.Widget.Fallback.Empty"] = ("Could you tell me a bit more?", "¿Me cuentas un poco más?"),
            ["Plugins.Misc.SalesChatbot.Widget.Fallback.Filtered"] = ("I am here to help with questions about our store and products.",
                                                                      "Estoy aquí para ayudarte con dudas sobre nuestra tienda y productos."),
            ["Plugins.Misc.SalesChatbot.Widget.Fallback.Error"] = ("I had trouble processing that. Could you rephrase it?",
                                                                   "Tuve un problema procesando eso. ¿Lo puedes decir de otra forma?"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Open"] = ("Leave my details", "Dejar mis datos"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Title"] = ("Leave us your details", "Déjanos tus datos"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Name"] = ("Name", "Nombre"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Email"] = ("Email", "Correo"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Phone"] = ("Phone (optional)", "Teléfono (opcional)"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Message"] = ("How can we help?", "¿En qué te ayudamos?"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Submit"] = ("Send my details", "Enviar mis datos"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Cancel"] = ("Cancel", "Cancelar"),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Thanks"]
                = ("Thank you! We received your details and will contact you soon.", "¡Gracias! Recibimos tus datos y te contactamos pronto."),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.Invalid"] = ("Please check the highlighted fields.", "Revisa los campos marcados, por favor."),
            ["Plugins.Misc.SalesChatbot.Widget.Lead.TooMany"]
                = ("We already received your details. We will contact you soon.", "Ya recibimos tus datos. Te contactamos pronto."),
            ["Plugins.Misc.SalesChatbot.Engine.DefaultFilterWords"] = ("idiot\nstupid\nfuck\nshit\nasshole", "idiota\nestupido\npendejo\nverga\nchinga\nmierda\nputa\nputo"),

            // Permissions
            ["Security.Permission.Misc.SalesChatbot.Manage"] = ("Sales Chatbot. Manage the chatbot", "Sales Chatbot. Administrar el chatbot"),
            ["Security.Permission.Misc.SalesChatbot.ViewConversations"]
                = ("Sales Chatbot. View conversations and leads", "Sales Chatbot. Ver conversaciones y prospectos")
        };
}
