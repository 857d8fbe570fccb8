/*
 * Registers English and German display strings with Jotunn's localization manager for the stone,
 * its hover states, its menu entries, step descriptions and problem messages. The keys are the
 * ones the rest of the code raises as tokens with a leading '$', such as the problem tokens set
 * while harvesting and replaying. Both tables carry the same keys in the same order, so a new key
 * needs an entry in each.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace Fylgja
{
    /// <summary>
    /// Register must run before any of these strings are needed.
    /// </summary>
    internal static class Localizations
    {
        /// <summary>
        /// Both languages are added to one localization object fetched once from the manager.
        /// </summary>
        internal static void Register()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // Passed by ref because the library's signature requires it, so the same variable is
            // reused for the second table.
            string lang = "English";
            // The fylgja_p_ keys are problem messages set on FylgjaActions.Problem or passed to
            // Fail. For example, fylgja_p_carryfull is used when a drop would overflow the carry,
            // fylgja_p_noseeds when a replant cost cannot be met, and fylgja_p_notfound when Find
            // returns nothing. The fylgja_d_ keys name the kinds of step, and fylgja_state_ keys
            // name the stone's states.
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { "piece_fylgjastone", "Fylgja Stone" },
                { "piece_fylgjastone_desc", "Binds your fylgja, the spirit that walks behind you. Show it a route and it repeats your work while honey is offered." },
                { "fylgja_state_empty", "No route bound" },
                { "fylgja_state_idle", "The fylgja rests" },
                { "fylgja_state_running", "The fylgja walks" },
                { "fylgja_state_recording", "The fylgja watches you" },
                { "fylgja_steps", "Tasks" },
                { "fylgja_offering", "Offering" },
                { "fylgja_start", "Awaken the fylgja" },
                { "fylgja_stop", "Release the fylgja" },
                { "fylgja_record", "Show a new route" },
                { "fylgja_finish", "Finish the route" },
                { "fylgja_cancel", "Abandon the route" },
                { "fylgja_offer_hint", "Offer honey to sustain it" },
                { "fylgja_recording_started", "Your fylgja watches. Do the work, then return to the stone." },
                { "fylgja_recorded", "Route bound. Tasks" },
                { "fylgja_noactions", "Nothing was done. Move items between chests, smelters or the ground." },
                { "fylgja_cancelled", "The route fades" },
                { "fylgja_toofar", "Too far from the stone. The fylgja may not follow here." },
                { "fylgja_toolong", "The route is too long and fades" },
                { "fylgja_busy", "Your fylgja already watches you at another stone" },
                { "fylgja_noprogram", "Show the fylgja a route first" },
                { "fylgja_needoffer", "The fylgja needs an offering of honey" },
                { "fylgja_offerfull", "The stone holds all the honey it can" },
                { "fylgja_offered", "The offering is accepted" },
                { "fylgja_awakened", "The fylgja rises" },
                { "fylgja_released", "The fylgja returns to the stone" },
                { "fylgja_allmode", "All mode" },
                { "fylgja_on", "on" },
                { "fylgja_off", "off" },
                { "fylgja_allmode_on", "All mode on: the fylgja takes everything and fills until full" },
                { "fylgja_allmode_off", "All mode off: the fylgja moves exact amounts" },
                { "fylgja_all", "(all)" },
                { "fylgja_next", "Next" },
                { "fylgja_resting", "Resting at the stone until there is work" },
                { "fylgja_d_take", "Take" },
                { "fylgja_d_put", "Store" },
                { "fylgja_d_interact", "Use" },
                { "fylgja_d_gather", "Pick up" },
                { "fylgja_d_empty", "Empty smelter" },
                { "fylgja_p_notfound", "Target not found or not loaded" },
                { "fylgja_p_inuse", "A chest is open, waiting" },
                { "fylgja_p_full", "Target is full" },
                { "fylgja_p_carryfull", "The fylgja carries all it can" },
                { "fylgja_p_handsfull", "Your inventory is full, the fylgja can't borrow your hands" },
                { "fylgja_p_rerecord", "Old step, record the route again" },
                { "fylgja_p_error", "A step failed, see the log" },
                { "fylgja_d_harvest", "Harvest field" },
                { "fylgja_p_noseeds", "No seeds left to replant" }
            });

            // Reassigned before the German call because the same variable is passed by reference
            // again.
            lang = "German";
            // German texts for the same keys in the same order as the English table, so the two
            // lists can be compared line by line when a key changes.
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { "piece_fylgjastone", "Fylgja-Stein" },
                { "piece_fylgjastone_desc", "Bindet deine Fylgja, den Geist, der dir folgt. Zeig ihr einen Weg, und sie wiederholt deine Arbeit, solange Honig geopfert wird." },
                { "fylgja_state_empty", "Kein Weg gebunden" },
                { "fylgja_state_idle", "Die Fylgja ruht" },
                { "fylgja_state_running", "Die Fylgja wandelt" },
                { "fylgja_state_recording", "Die Fylgja beobachtet dich" },
                { "fylgja_steps", "Aufgaben" },
                { "fylgja_offering", "Opfergabe" },
                { "fylgja_start", "Fylgja erwecken" },
                { "fylgja_stop", "Fylgja entlassen" },
                { "fylgja_record", "Neuen Weg zeigen" },
                { "fylgja_finish", "Weg abschließen" },
                { "fylgja_cancel", "Weg verwerfen" },
                { "fylgja_offer_hint", "Opfere Honig, um sie zu erhalten" },
                { "fylgja_recording_started", "Deine Fylgja schaut zu. Erledige die Arbeit und kehre zum Stein zurück." },
                { "fylgja_recorded", "Weg gebunden. Aufgaben" },
                { "fylgja_noactions", "Nichts getan. Bewege Gegenstände zwischen Truhen, Schmelzöfen oder vom Boden." },
                { "fylgja_cancelled", "Der Weg verblasst" },
                { "fylgja_toofar", "Zu weit vom Stein. Die Fylgja folgt dir hier vielleicht nicht." },
                { "fylgja_toolong", "Der Weg ist zu lang und verblasst" },
                { "fylgja_busy", "Deine Fylgja beobachtet dich bereits an einem anderen Stein" },
                { "fylgja_noprogram", "Zeig der Fylgja zuerst einen Weg" },
                { "fylgja_needoffer", "Die Fylgja braucht eine Honiggabe" },
                { "fylgja_offerfull", "Der Stein fasst keinen weiteren Honig" },
                { "fylgja_offered", "Die Gabe wird angenommen" },
                { "fylgja_awakened", "Die Fylgja erhebt sich" },
                { "fylgja_released", "Die Fylgja kehrt zum Stein zurück" },
                { "fylgja_allmode", "Alles-Modus" },
                { "fylgja_on", "an" },
                { "fylgja_off", "aus" },
                { "fylgja_allmode_on", "Alles-Modus an: Die Fylgja nimmt alles und füllt bis voll" },
                { "fylgja_allmode_off", "Alles-Modus aus: Die Fylgja bewegt genaue Mengen" },
                { "fylgja_all", "(alles)" },
                { "fylgja_next", "Als Nächstes" },
                { "fylgja_resting", "Ruht am Stein, bis es Arbeit gibt" },
                { "fylgja_d_take", "Nehmen" },
                { "fylgja_d_put", "Einlagern" },
                { "fylgja_d_interact", "Benutzen" },
                { "fylgja_d_gather", "Aufheben" },
                { "fylgja_d_empty", "Schmelze leeren" },
                { "fylgja_p_notfound", "Ziel nicht gefunden oder nicht geladen" },
                { "fylgja_p_inuse", "Eine Truhe ist offen, wartet" },
                { "fylgja_p_full", "Ziel ist voll" },
                { "fylgja_p_carryfull", "Die Fylgja trägt, so viel sie kann" },
                { "fylgja_p_handsfull", "Dein Inventar ist voll, die Fylgja kann deine Hände nicht leihen" },
                { "fylgja_p_rerecord", "Alter Schritt, Weg neu aufzeichnen" },
                { "fylgja_p_error", "Ein Schritt ist fehlgeschlagen, siehe Log" },
                { "fylgja_d_harvest", "Feld ernten" },
                { "fylgja_p_noseeds", "Kein Saatgut zum Nachpflanzen" }
            });
        }
    }
}
