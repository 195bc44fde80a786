/*
 * Builds the sled mod's English and German text tables, hands them to Jotunn's localization, and
 * looks up finished messages at runtime. Track piece labels are generated from each
 * Core.TrackSpec. TrackNamesFor first asks NewName for the newer wording and otherwise builds the
 * older wording from the piece's kind, slopes and turn. NewName can call back through TrackNamesOf
 * to reuse that older wording under a "wide" or "three lanes" prefix. Register merges the fixed
 * Texts table, these generated labels and the kit classes' names into one dictionary per language,
 * keyed by token. T later resolves such a token through the global Localization instance and fills
 * in {0}-style arguments.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Sledding
{
    /// <summary>
    /// All player-visible text as key/value data, in English and German.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Picker labels for every track piece, built from its spec.
        /// </summary>
        static IEnumerable<(string key, string en, string de)> TrackNames() =>
            TrackNamesFor(Core.TrackSpec.All);

        /// <summary>
        /// Yields one (key, English, German) entry per spec, keyed by the spec's Prefab. Each label
        /// carries the "Sled run: " / "Schlittenbahn: " prefix, which TrackNamesOf relies on to
        /// strip it again. The sequence is lazy: labels are computed only when a caller enumerates
        /// it, such as Register, or NewName through TrackNamesOf.
        /// </summary>
        static IEnumerable<(string key, string en, string de)> TrackNamesFor(
            IEnumerable<Core.TrackSpec> specs)
        {
            // Specs are handled one at a time and in order, so the output order follows the input
            // and there are exactly as many entries as specs.
            foreach (var s in specs)
            {
                // NewName is asked first because it also claims some kinds that have cases below:
                // straight, crest and dip pieces that only climb, and any piece whose two ends
                // share the wide or triple gauge. Its wording must win over the switch in those
                // cases. The continue skips the switch so the spec is not yielded a second time.
                if (NewName(s, out string en, out string de)) { yield return (s.Prefab, "Sled run: " + en, "Schlittenbahn: " + de); continue; }
                // This switch runs only when NewName returned false, which leaves en and de null.
                // Every case assigns both before the yield at the end of the loop.
                switch (s.Kind)
                {
                    case Core.TrackKind.Straight:
                        // Only Slope0 is read for a straight, and no direction word is added. A
                        // slope of 12 gives "straight, 12°". The interpolation formats the float
                        // with the current culture, not the invariant one used for curve angles.
                        en = s.Slope0 == 0f ? "straight, level" : $"straight, {s.Slope0}°";
                        de = s.Slope0 == 0f ? "gerade, eben" : $"gerade, {s.Slope0}°";
                        break;
                    case Core.TrackKind.Crest:
                        // A crest prints both end slopes as stored. Slope0 5 and Slope1 15 give
                        // "steeper, 5° to 15°".
                        en = $"steeper, {s.Slope0}° to {s.Slope1}°";
                        de = $"steiler werdend, {s.Slope0}° auf {s.Slope1}°";
                        break;
                    case Core.TrackKind.Dip:
                        // A dip is worded the same way with "flatter". Slope0 15 and Slope1 5 give
                        // "flatter, 15° to 5°".
                        en = $"flatter, {s.Slope0}° to {s.Slope1}°";
                        de = $"flacher werdend, {s.Slope0}° auf {s.Slope1}°";
                        break;
                    case Core.TrackKind.Curve:
                    {
                        // English keeps the decimal point, German uses a comma.
                        string num = Mathf.Abs(s.Turn).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                        // The "0.#" format drops a zero fraction and keeps at most one decimal, so
                        // a turn of 30 prints "30" and a turn of -22.5 prints "22.5". The German
                        // copy then becomes "22,5".
                        string numDe = num.Replace('.', ',');
                        // A negative Turn means left; zero or positive means right. A negative
                        // Slope0 is read as a climb and printed as its magnitude with "up"; a
                        // positive one is printed with "down". For example, Turn 45 with Slope0 -5
                        // gives "right curve 45°, 5° up". The slope values here go through the
                        // current culture, unlike the angle.
                        en = (s.Turn < 0f ? "left curve " + num + "°" : "right curve " + num + "°")
                             + (s.Slope0 == 0f ? ", level" : s.Slope0 < 0f ? $", {Mathf.Abs(s.Slope0)}° up" : $", {s.Slope0}° down");
                        // The German label makes the same side and slope choices as the English
                        // one but uses the comma-formatted angle, so Turn -22.5 on level track
                        // gives "Linkskurve 22,5°, eben".
                        de = (s.Turn < 0f ? "Linkskurve " + numDe + "°" : "Rechtskurve " + numDe + "°")
                             + (s.Slope0 == 0f ? ", eben" : s.Slope0 < 0f ? $", {Mathf.Abs(s.Slope0)}° Steigung" : $", {s.Slope0}° Gefälle");
                        break;
                    }
                    case Core.TrackKind.Steep:
                    {
                        // A piece counts as a hairpin only when the turn magnitude is strictly
                        // above 90. A turn of exactly 90 is a steep curve. The angles in the label
                        // are fixed text, not the Turn value.
                        bool hairpin = Mathf.Abs(s.Turn) > 90f;
                        // The steep-curve label omits the slope only when Slope0 is exactly 10;
                        // any other value is appended. Turn 90 with Slope0 20 gives "steep curve
                        // right (90°), 20° down", and Turn -180 with Slope0 10 gives just "hairpin
                        // left (180°)".
                        en = (hairpin
                                ? (s.Turn < 0f ? "hairpin left (180°)" : "hairpin right (180°)")
                                : (s.Turn < 0f ? "steep curve left (90°)" : "steep curve right (90°)"))
                             + (s.Slope0 == 10f ? "" : $", {s.Slope0}° down");
                        // The German label mirrors the English choices: side from the sign of
                        // Turn, hairpin above 90, and the slope suffix omitted only at exactly 10.
                        de = (hairpin
                                ? (s.Turn < 0f ? "Haarnadel links (180°)" : "Haarnadel rechts (180°)")
                                : (s.Turn < 0f ? "Steilwandkurve links (90°)" : "Steilwandkurve rechts (90°)"))
                             + (s.Slope0 == 10f ? "" : $", {s.Slope0}° Gefälle");
                        break;
                    }
                    case Core.TrackKind.Outrun:
                        // Only Slope0 decides the outrun label: 0 gives the run-out text, and any
                        // other value gives "uphill, 15°". Slope1 is not read, and both degree
                        // figures are fixed text.
                        en = s.Slope0 == 0f ? "uphill run-out, 0° to 15°" : "uphill, 15°";
                        de = s.Slope0 == 0f ? "Auslauf bergauf, 0° auf 15°" : "bergauf, 15°";
                        break;
                    case Core.TrackKind.Entry:
                        // An entry shows its Slope0 as stored. A value of 10 gives "entry from the
                        // slope, 10°".
                        en = $"entry from the slope, {s.Slope0}°";
                        de = $"Einfahrt vom Hang, {s.Slope0}°";
                        break;
                    case Core.TrackKind.Merge:
                        // A negative Side means left; zero or positive means right. The slope is
                        // joined by string concatenation, which formats the float with the current
                        // culture. Side -1 with Slope0 10 gives "side entry left, 10°".
                        en = (s.Side < 0 ? "side entry left, " : "side entry right, ") + s.Slope0 + "°";
                        de = (s.Side < 0 ? "Seiteneinfahrt links, " : "Seiteneinfahrt rechts, ") + s.Slope0 + "°";
                        break;
                    case Core.TrackKind.Start:
                        // Start, finish and kicker labels are fixed and ignore the spec's slopes
                        // and turn.
                        en = "start gate"; de = "Starttor";
                        break;
                    case Core.TrackKind.Finish:
                        en = "finish gate"; de = "Zieltor";
                        break;
                    case Core.TrackKind.Kicker:
                        en = "kicker"; de = "Schanze";
                        break;
                    // Any kind that has no case in this switch and that NewName left unnamed ends
                    // up with this label, whatever it is.
                    default: // Run-out
                        en = "straw run-out"; de = "Auslauf mit Stroh";
                        break;
                }
                // The returned key is the spec's Prefab, so Register stores each label under the
                // prefab's token.
                yield return (s.Prefab, "Sled run: " + en, "Schlittenbahn: " + de);
            }
        }

        /// <summary>
        /// The picker label for the pieces whose shape name doesn't mention gauge
        /// or slope. Returns false where the shape needs the old wording.
        /// </summary>
        static bool NewName(Core.TrackSpec s, out string en, out string de)
        {
            // Both out parameters must be assigned on every path. Starting them at null also marks
            // "no new name yet", which the later ??= steps and the final return test.
            en = de = null;
            // Only Slope0 feeds these suffixes. A slope of 0 gives "level" / "eben", and 10 gives
            // "10° down" / "10° Gefälle". The cases below append them.
            string slopeEn = s.Slope0 == 0f ? "level" : $"{s.Slope0}° down";
            string slopeDe = s.Slope0 == 0f ? "eben" : $"{s.Slope0}° Gefälle";
            // Straight, crest and dip pieces whose slope never goes downhill are
            // named as uphill stretches.
            bool uphill = (s.Kind == Core.TrackKind.Straight || s.Kind == Core.TrackKind.Crest || s.Kind == Core.TrackKind.Dip)
                        && System.Math.Max(s.Slope0, s.Slope1) <= 0f && System.Math.Min(s.Slope0, s.Slope1) < 0f;
            // Each case here sets both en and de together. A kind not listed leaves them null, so
            // the later uphill and gauge steps decide whether this piece gets a new name at all.
            switch (s.Kind)
            {
                case Core.TrackKind.Checkpoint:
                    en = "checkpoint"; de = "Checkpoint"; break;
                case Core.TrackKind.PortalIn:
                    en = "sled portal, way in"; de = "Schlittenportal, Eingang"; break;
                case Core.TrackKind.PortalOut:
                    en = "sled portal, way out"; de = "Schlittenportal, Ausgang"; break;
                case Core.TrackKind.Widen:
                    en = "fan, single to wide, " + slopeEn; de = "Fächer, einfach auf breit, " + slopeDe; break;
                case Core.TrackKind.Narrow:
                    en = "funnel, wide to single, " + slopeEn; de = "Trichter, breit auf einfach, " + slopeDe; break;
                case Core.TrackKind.Fork:
                    en = "fork, one run into three lanes, " + slopeEn; de = "Weiche, eine Bahn in drei Spuren, " + slopeDe; break;
                case Core.TrackKind.Join:
                    en = "join, three lanes into one run, " + slopeEn; de = "Zusammenführung, drei Spuren in eine Bahn, " + slopeDe; break;
                case Core.TrackKind.LanesBegin:
                    en = "wide run parting into three lanes, " + slopeEn; de = "breite Bahn teilt sich in drei Spuren, " + slopeDe; break;
                case Core.TrackKind.LanesEnd:
                    en = "three lanes opening into a wide run, " + slopeEn; de = "drei Spuren öffnen sich zur breiten Bahn, " + slopeDe; break;
                case Core.TrackKind.Plate:
                    en = "plate, " + slopeEn; de = "Platte, " + slopeDe; break;
                case Core.TrackKind.Ramp:
                    // Only an Id of exactly "ramp_big" gives the big ramp; every other Id,
                    // including null, gives the small one. The ramp label uses no slope.
                    en = s.Id == "ramp_big" ? "big ramp" : "small ramp";
                    de = s.Id == "ramp_big" ? "große Rampe" : "kleine Rampe";
                    break;
                case Core.TrackKind.Mogul:
                    en = "hump"; de = "Buckel"; break;
                case Core.TrackKind.Outlet:
                    // IsBroad picks between the wide and the single run. A broad outlet at slope 0
                    // gives "wide run out onto the field, level".
                    en = (s.IsBroad ? "wide run" : "run") + " out onto the field, " + slopeEn;
                    de = (s.IsBroad ? "breite Bahn" : "Bahn") + " aufs Feld, " + slopeDe;
                    break;
                case Core.TrackKind.Inlet:
                    // The inlet reads the other way round. A broad inlet at slope 5 gives "from
                    // the field into a wide run, 5° down", and a narrow one at 0 gives "from the
                    // field into a run, level".
                    en = "from the field into a " + (s.IsBroad ? "wide run, " : "run, ") + slopeEn;
                    de = "vom Feld in die " + (s.IsBroad ? "breite Bahn, " : "Bahn, ") + slopeDe;
                    break;
            }
            // The uphill wording replaces anything set above, though the kinds tested in uphill
            // never appear in that switch. Slopes 0 and -8 give "uphill, steeper, 0° to 8°".
            // Slopes -10 and -10 give "uphill, 10°". Slopes -8 and -3 give "uphill, flattening, 8°
            // to 3°". Two level ends (0 and 0) are not uphill, because the lower slope must be below
            // zero, so they fall back to the old wording.
            if (uphill)
            {
                // In the uphill case both slopes are at or below zero, so their absolute values are
                // the climbing angles.
                float a = System.Math.Abs(s.Slope0), b = System.Math.Abs(s.Slope1);
                // The magnitudes compare the climb at the Slope0 end with the climb at the Slope1
                // end. Equal climbs print once, a larger second climb is "steeper", and a smaller
                // one is "flattening". The order in the label always follows Slope0 then Slope1.
                if (a == b)
                {
                    en = $"uphill, {a}°"; de = $"bergauf, {a}°";
                }
                else if (b > a)
                {
                    en = $"uphill, steeper, {a}° to {b}°"; de = $"bergauf, steiler werdend, {a}° auf {b}°";
                }
                else
                {
                    en = $"uphill, flattening, {a}° to {b}°"; de = $"bergauf, flacher werdend, {a}° auf {b}°";
                }
            }
            // The gauge prefix applies only when both ends share the wide or the triple gauge.
            // Pieces that change gauge, or that keep any other gauge, get no prefix here. The
            // prefix goes in front of whatever name was set so far, including the uphill wording:
            // a wide piece climbing at 10 on both ends becomes "wide, uphill, 10°".
            if (s.In == s.Out && (s.In == Core.Gauge.Wide || s.In == Core.Gauge.Triple))
            {
                // This runs only when neither the switch nor the uphill step produced a name. It
                // builds a copy of the spec that carries just Id, Kind, slopes and Turn, so the
                // fields left out take the type's defaults. It runs that copy through the older
                // wording via TrackNamesOf. TrackNamesFor yields one entry per spec, so First
                // takes that single entry.
                en ??= TrackNamesOf(new Core.TrackSpec {
                        Id = s.Id, Kind = s.Kind, Slope0 = s.Slope0, Slope1 = s.Slope1, Turn = s.Turn
                    }).Select(t => t.en).First();
                // The German name is produced by a separate pass over a fresh copy, so this
                // fallback builds the older wording twice: once for each language.
                de ??= TrackNamesOf(new Core.TrackSpec {
                        Id = s.Id, Kind = s.Kind, Slope0 = s.Slope0, Slope1 = s.Slope1, Turn = s.Turn
                    }).Select(t => t.de).First();
                (string wideEn, string wideDe) = s.In == Core.Gauge.Triple
                        ? ("three lanes, ", "Dreifachbahn, ")
                        : ("wide, ", "breit, ");
                // For example, a plate at slope 0 with both ends on the triple gauge gets "plate,
                // level" from the switch and then "three lanes, plate, level". TrackNamesFor then
                // shows this as "Sled run: three lanes, plate, level".
                en = wideEn + en;
                de = wideDe + de;
            }
            // The result is true whenever an English name was set by the switch, the uphill step
            // or the gauge step. It is false only for a kind outside this switch that neither
            // climbs nor keeps a wide or triple gauge on both ends, which leaves TrackNamesFor's
            // own switch to name it.
            return en != null;
        }

        /// <summary>
        /// Runs a single spec through TrackNamesFor and returns its labels without the "Sled run: "
        /// / "Schlittenbahn: " prefixes, so NewName can put the bare wording behind its gauge
        /// prefix.
        /// </summary>
        private static IEnumerable<(string key, string en, string de)> TrackNamesOf(Core.TrackSpec single)
        {
            // Both yield points in TrackNamesFor start every label with exactly these prefixes.
            // Cutting by their length therefore removes just the prefix and leaves the piece
            // wording intact.
            foreach (var (key, en, de) in TrackNamesFor(new[] { single }))
                yield return (key, en.Substring("Sled run: ".Length), de.Substring("Schlittenbahn: ".Length));
        }

        /// <summary>
        /// These are the fixed entries, keyed by token without the "$" that T adds at lookup. Texts
        /// with {0}, {1}… placeholders expect that many arguments in T; with too few, T returns the
        /// text unformatted. Texts with several placeholders, such as "sled_msg_run" with three,
        /// need all of them supplied.
        /// </summary>
        static readonly (string key, string en, string de)[] Texts =
        {
            ("sled_wood", "Wooden sled", "Holzschlitten"),
            ("sled_wood_desc",
                "A small sled of bent wood, lashed with leather. Sit on it and ride down a snowy hill, or pull it along on its rope. "
                + "Snow and ice are what it is made for; on grass it hardly slides. Room for a small bundle, no more.",
                "Ein kleiner Schlitten aus gebogenem Holz, mit Leder verschnürt. Setz dich drauf und fahr einen verschneiten Hang hinab, oder zieh ihn am Seil hinter dir her. "
                + "Für Schnee und Eis ist er gemacht; auf Gras rutscht er kaum. Platz für ein kleines Bündel, mehr nicht."),
            ("sled_bronze", "Bronze-shod sled", "Bronzebeschlagener Schlitten"),
            ("sled_bronze_desc",
                "Bronze shoes under the runners: it glides better, steers more surely and takes a knock. A deer hide on the seat and room for three bundles.",
                "Bronzene Kufenbeschläge: Er gleitet besser, lenkt sicherer und steckt einen Stoß weg. Eine Hirschhaut auf dem Sitz und Platz für drei Bündel."),
            ("sled_silver", "Mountain sled", "Bergschlitten"),
            ("sled_silver_desc",
                "Long runners shod with silver, a wolf pelt to sit on: the fastest and nimblest of all sleds, made for the high slopes. It still carries only four bundles.",
                "Lange, silberbeschlagene Kufen und ein Wolfsfell zum Sitzen: der schnellste und wendigste aller Schlitten, gemacht für die hohen Hänge. Mehr als vier Bündel trägt er trotzdem nicht."),
            ("sled_great", "Great sled", "Großschlitten"),
            ("sled_great_desc",
                "A great sled after the old ship burials: long and broad, with carved posts and black metal fittings. Two can ride it – the one in front steers – and it carries a real load. Heavy to pull uphill.",
                "Ein Großschlitten nach den alten Schiffsgräbern: lang und breit, mit geschnitzten Pfosten und Schwarzmetallbeschlägen. Zwei können darauf fahren – wer vorne sitzt, lenkt –, und er trägt eine echte Ladung. Bergauf schwer zu ziehen."),
            ("sled_ride", "Sit down and ride", "Aufsitzen und fahren"),
            ("sled_ride_front", "Sit in front and steer", "Vorne sitzen und lenken"),
            ("sled_ride_back", "Sit behind", "Hinten sitzen"),
            ("sled_rope_take", "Take the tow rope", "Zugseil nehmen"),
            ("sled_rope_drop", "Let go of the rope", "Seil loslassen"),
            ("sled_taken", "Both seats are taken", "Beide Plätze sind besetzt"),
            ("sled_taken_one", "Someone sits on it", "Jemand sitzt darauf"),
            ("sled_pulled_by", "Pulled by {0}", "Gezogen von {0}"),
            ("sled_cargo", "Cargo", "Ladung"),
            ("sled_msg_controls",
                "$KEY_Left / $KEY_Right steer · $KEY_Forward kick off · $KEY_Backward brake · $KEY_Run duck · $KEY_Jump jump off",
                "$KEY_Left / $KEY_Right lenken · $KEY_Forward abstoßen · $KEY_Backward bremsen · $KEY_Run ducken · $KEY_Jump abspringen"),
            ("sled_msg_passenger", "You sit behind – the one in front steers. $KEY_Jump jumps off.",
                                      "Du sitzt hinten – wer vorne sitzt, lenkt. $KEY_Jump springt ab."),
            ("sled_msg_pulled", "The sled is on someone's rope – you ride along.",
                                    "Der Schlitten hängt an jemandes Seil – du fährst mit."),
            ("sled_msg_seat_taken", "That place is taken.", "Der Platz ist besetzt."),
            ("sled_msg_rope_taken", "Someone else has the rope.", "Jemand anderes hat das Seil."),
            ("sled_msg_rope_slipped", "The rope slips from your hand.", "Das Seil rutscht dir aus der Hand."),
            ("sled_msg_encumbered", "You carry too much to sit down.", "Du trägst zu viel, um dich zu setzen."),
            ("sled_msg_cracked", "The sled creaks – that was a hard landing.", "Der Schlitten knarzt – das war eine harte Landung."),
            ("sled_msg_broke", "The sled breaks apart!", "Der Schlitten bricht auseinander!"),
            ("sled_msg_thrown", "You are thrown off the sled!", "Du fliegst vom Schlitten!"),
            ("sled_msg_run", "Run: {0} m, top speed {1} km/h, {2} m down", "Fahrt: {0} m, Spitze {1} km/h, {2} m hinab"),
            ("jotunn_cat_sledsleds", "Sleds", "Schlitten"),
            ("sled_skill", "Sledding", "Schlittenfahren"),
            ("sled_skill_desc", "Ride sleds downhill. Firmer grip in the turns, quicker steering, safe landings from higher up, less wear on the runners.",
                                   "Mit dem Schlitten bergab. Mehr Halt in den Kurven, schnelleres Lenken, sichere Landungen aus größerer Höhe, weniger Verschleiß an den Kufen."),
            ("jotunn_cat_sledding", "Run: classic", "Bahn: klassisch"),
            ("sledrun_desc_straight",
                "A trough of packed snow between two banks. Each end snaps to the next piece. Put posts under it where it does not lie on the ground.",
                "Eine Rinne aus festem Schnee zwischen zwei Banden. Jedes Ende rastet am nächsten Stück ein. Wo sie nicht auf dem Boden liegt, gehören Pfosten darunter."),
            ("sledrun_desc_crest",
                "Makes the run steeper over its length, so the slope changes without a jolt.",
                "Macht die Bahn auf ihrer Länge steiler, damit das Gefälle ohne Ruck wechselt."),
            ("sledrun_desc_dip",
                "Makes the run flatter over its length: the sled is caught in the hollow instead of slamming into it.",
                "Macht die Bahn auf ihrer Länge flacher: Der Schlitten wird in der Mulde aufgefangen, statt hineinzukrachen."),
            ("jotunn_cat_sledcurves", "Run: classic curves", "Bahn: klass. Kurven"),
            ("sledrun_desc_curve",
                "A curve with a raised outer bank: the sled leans into it and comes round almost by itself. Turn the next piece by the curve's angle to fit.",
                "Eine Kurve mit erhöhter Außenbande: Der Schlitten legt sich hinein und kommt fast von selbst herum. Das nächste Stück um den Winkel der Kurve gedreht ansetzen."),
            ("sledrun_desc_steep",
                "A bobsleigh curve, 10° or 20° down: its outer wall rises 2.4 m, nearly upright, and a fast sled rides high up on it. "
                + "Two hairpins make a full circle, a hairpin between two 90° curves an omega.",
                "Eine Steilwandkurve wie im Eiskanal, 10° oder 20° Gefälle: Die Außenwand steigt 2,4 m fast senkrecht auf, und ein schneller Schlitten fährt hoch an ihr entlang. "
                + "Zwei Haarnadeln ergeben einen Kreisel, eine Haarnadel zwischen zwei 90°-Kurven ein Omega."),
            ("sledrun_desc_outrun",
                "Uphill at the end of a run, as on a real track: the climb takes the speed out. Finish in straw.",
                "Bergauf am Ende der Bahn, wie bei einer echten Bahn: Die Steigung nimmt das Tempo heraus. Danach ins Stroh."),
            ("sledrun_desc_start", "A level piece under a gate: the clock starts when a sled passes under it.",
                                      "Ein ebenes Stück unter einem Tor: Fährt ein Schlitten darunter durch, läuft die Uhr."),
            ("sledrun_desc_finish", "A level piece under a chequered gate: it stops the clock and keeps the track record.",
                                       "Ein ebenes Stück unter einem karierten Tor: Es hält die Uhr an und merkt sich den Bahnrekord."),
            ("sledrun_desc_entry",
                "The way in from a slope: a wide mouth lies flush on the ground and narrows into the run. Ride down the slope into it. Laid on a slope, it points down the fall line by itself.",
                "Die Einfahrt vom Hang: Ein breites Maul liegt bündig auf dem Boden und verengt sich zur Rinne. Fahr den Hang hinunter hinein. Auf einen Hang gesetzt, zeigt es von selbst die Falllinie hinab."),
            ("sledrun_desc_merge",
                "A way in from the side: one bank gives way to a low apron, and a sled coming down the slope beside the run slides over it into the run. The far wall stands higher to catch it.",
                "Eine Einfahrt von der Seite: Eine Bande weicht einer flachen Schürze, und ein Schlitten, der neben der Bahn den Hang herunterkommt, gleitet darüber hinein. Die Wand gegenüber steht höher und fängt ihn auf."),
            ("sledrun_gate_start_hint", "The clock starts here", "Hier startet die Uhr"),
            ("sledrun_gate_checkpoint_hint", "Takes the time so far; a run must pass every checkpoint of its track", "Nimmt die Zwischenzeit; eine Fahrt muss jeden Checkpoint ihrer Strecke durchfahren"),
            ("sledrun_gate_record", "Track record: {0} s – {1}", "Bahnrekord: {0} s – {1}"),
            ("sledrun_gate_none", "No track record yet", "Noch kein Bahnrekord"),
            ("sledrun_gate_reset", "Clear the times", "Zeiten löschen"),
            ("sledrun_gate_name", "Name the track", "Strecke benennen"),
            ("sledrun_track", "Track: {0}", "Strecke: {0}"),
            ("sledrace_start", "Start a race together (countdown)", "Gemeinsames Rennen starten (Countdown)"),
            ("sledrace_laps", "Laps: {0} (a circuit: each pass of the finish is a lap)", "Runden: {0} (Rundkurs: jede Durchfahrt im Ziel ist eine Runde)"),
            ("sledrace_laps_one", "Laps: 1 (more for a circuit)", "Runden: 1 (mehr für einen Rundkurs)"),
            ("sled_msg_lap", "Lap {0} of {1} · {2} (lap {3})", "Runde {0} von {1} · {2} (Runde {3})"),
            ("sled_msg_falsestart", "False start! Back behind the line.", "Fehlstart! Zurück hinter die Linie."),
            ("sledrace_lining_up", "Line up behind the barrier! Start in {0}", "Hinter der Schranke aufstellen! Start in {0}"),
            ("sledrace_go", "<size=150%>GO!</size>", "<size=150%>LOS!</size>"),
            ("sledrace_already", "A race is already lined up here.", "Hier steht schon ein Rennen am Start."),
            ("sledrace_placed", "Place {0}: {1} – {2}", "Platz {0}: {1} – {2}"),
            ("sledrun_track_unnamed", "without a name", "ohne Namen"),
            ("sled_msg_gate_start", "The clock is running!", "Die Uhr läuft!"),
            ("sled_msg_gate_checkpoints", "{0} checkpoints on this track", "{0} Checkpoints auf dieser Strecke"),
            ("sled_msg_gate_split", "Checkpoint {0}/{1} · {2}", "Checkpoint {0}/{1} · {2}"),
            ("sled_msg_gate_missed", "Checkpoints missed: {0} of {1} passed – the run does not count", "Checkpoints verpasst: {0} von {1} durchfahren – die Fahrt zählt nicht"),
            ("sled_msg_gate_time", "Time: {0} · top speed {1} km/h", "Zeit: {0} · Spitze {1} km/h"),
            ("sled_msg_gate_record", "New track record!", "Neuer Bahnrekord!"),
            ("sled_msg_gate_place", "Place {0} among the best", "Platz {0} der Bestenliste"),
            ("jotunn_cat_sledwide", "Run: classic wide", "Bahn: klass. breit"),
            ("jotunn_cat_sledrace", "Run: race", "Bahn: Rennen"),
            ("jotunn_cat_sledfield", "Run: fields", "Bahn: Felder"),
            ("sledrun_desc_up",
                "Uphill: for jumps, humps and run-outs. A sled leaving its top end without a piece after it flies.",
                "Bergauf: für Schanzen, Buckel und Ausläufe. Ein Schlitten, der oben ohne folgendes Stück herauskommt, fliegt."),
            ("sledrun_desc_wide",
                "A wide run, twelve metres between the banks: room to overtake, or for ramps, humps and pads. Joins wide pieces; a fan or funnel joins it to a single run.",
                "Eine breite Bahn, zwölf Meter zwischen den Banden: Platz zum Überholen oder für Rampen, Buckel und Felder. Passt an breite Stücke; Fächer und Trichter verbinden sie mit einer einfachen Bahn."),
            ("sledrun_desc_triple",
                "Three lanes side by side, each as wide as a single run, with walls between them: three sleds race at once. Every lane's end takes a single run.",
                "Drei Spuren nebeneinander, jede so breit wie eine einfache Bahn, mit Wänden dazwischen: drei Schlitten fahren gleichzeitig. An jedes Spurende passt eine einfache Bahn."),
            ("sledrun_desc_outlet",
                "The run opens onto a field of plates: the banks sink into the floor, which widens to the plates' width (three plates for a wide run). Plates snap to its open end.",
                "Die Bahn öffnet sich auf ein Feld aus Platten: Die Banden versinken im Boden, der auf die Breite der Platten wächst (drei Platten bei einer breiten Bahn). Platten rasten an seinem offenen Ende ein."),
            ("sledrun_desc_inlet",
                "From a field of plates into a run: snapped to the plates' edge, the floor narrows and the banks rise out of it. Build it either way, from the field or from the run.",
                "Vom Feld aus Platten in eine Bahn: An den Plattenrand gerastet, verengt sich der Boden, und die Banden wachsen aus ihm heraus. Baubar in beide Richtungen, vom Feld oder von der Bahn aus."),
            ("sledrun_desc_widen", "A single run widens into a wide one over twelve metres.",
                                     "Eine einfache Bahn weitet sich auf zwölf Metern zur breiten."),
            ("sledrun_desc_narrow", "A wide run narrows into a single one over twelve metres.",
                                    "Eine breite Bahn verengt sich auf zwölf Metern zur einfachen."),
            ("sledrun_desc_fork",
                "One run into three: the floor widens and two walls rise out of it like wedges, parting the lanes. Steer for the lane you want.",
                "Aus einer Bahn werden drei: Der Boden weitet sich, und zwei Wände steigen keilförmig aus ihm auf und trennen die Spuren. Lenk in die Spur, die du willst."),
            ("sledrun_desc_join",
                "Three lanes into one: the walls between them sink into the floor and the banks lead the sleds together.",
                "Aus drei Spuren wird eine: Die Wände dazwischen versinken im Boden, und die Banden führen die Schlitten zusammen."),
            ("sledrun_desc_lanesbegin", "A wide run parts into three lanes.", "Eine breite Bahn teilt sich in drei Spuren."),
            ("sledrun_desc_lanesend", "Three lanes open into a wide run.", "Drei Spuren öffnen sich zu einer breiten Bahn."),
            ("sledrun_desc_plate",
                "A plate of run lining, four metres square, without banks: laid side by side (they snap like floors), an open field to ride across and to set ramps, humps, bales and poles on.",
                "Eine Platte aus Bahnbelag, vier mal vier Meter, ohne Banden: Nebeneinander gelegt (sie rasten wie Böden ein), ein offenes Feld zum Befahren und für Rampen, Buckel, Strohballen und Stangen."),
            ("sledrun_desc_ramp",
                "A ramp to set on a run, a wide run or a field: up and off into the air. Land on a slope or a long run: on flat ground the drop counts.",
                "Eine Rampe für eine Bahn, eine breite Bahn oder ein Feld: hinauf und ab in die Luft. Auf einem Hang oder einer langen Bahn landen: Auf flachem Boden zählt die Fallhöhe."),
            ("sledrun_desc_mogul", "A hump to set on a run or a field: a fast sled takes off over it.",
                                      "Ein Buckel für eine Bahn oder ein Feld: Ein schneller Schlitten hebt darüber ab."),
            ("sledrun_desc_checkpoint",
                "A gate for the time on the way. Name it like the start and finish of its track (E): a run counts at the finish only after passing every checkpoint of the track, in any order.",
                "Ein Tor für die Zwischenzeit. Benenne es wie Start und Ziel seiner Strecke (E): Eine Fahrt zählt im Ziel erst, wenn sie jeden Checkpoint der Strecke durchfahren hat, in beliebiger Reihenfolge."),
            ("sledrun_desc_portalin",
                "A portal for sleds: ride through its arch and come out at the exit of the same name (E names it, like a portal), riders, cargo and speed and all. A run's clock goes on; the time between does not count. Ore does not go through.",
                "Ein Portal für Schlitten: Durch den Bogen fahren und am Ausgang mit demselben Namen herauskommen (E benennt es, wie ein Portal), mit Fahrern, Ladung und Tempo. Die Uhr einer Fahrt läuft weiter; die Zeit dazwischen zählt nicht. Erz kommt nicht hindurch."),
            ("sledrun_desc_portalout",
                "The way out of a sled portal: sleds ridden into an entry of the same name arrive under its arch, heading down the run, and ride on.",
                "Der Ausgang eines Schlittenportals: Schlitten, die in einen Eingang mit demselben Namen fahren, kommen unter seinem Bogen an, in Fahrtrichtung, und fahren weiter."),
            ("sledrun_portal_tag", "Portal: {0}", "Portal: {0}"),
            ("sledrun_portal_untagged", "no name yet", "noch ohne Namen"),
            ("sledrun_portal_found", "An exit of this name stands in the world.", "Ein Ausgang mit diesem Namen steht in der Welt."),
            ("sledrun_portal_lost", "No exit of this name stands anywhere.", "Nirgends steht ein Ausgang mit diesem Namen."),
            ("sledrun_portal_in_hint", "Ride a sled through the arch", "Mit dem Schlitten durch den Bogen fahren"),
            ("sledrun_portal_out_hint", "Sleds arrive here", "Hier kommen Schlitten an"),
            ("sledrun_portal_name", "Name the portal", "Portal benennen"),
            ("sledrun_curve_wall", "Sled run: side wall", "Schlittenbahn: Bandenerhöhung"),
            ("sledrun_curve_wall_desc",
                "Set onto a built run piece (straight, slope or curve, any width) to raise the bank you aim at by 1.6 m: a sled coming round fast rides high up it instead of over the top. "
                + "Walls on pieces next to each other join into one long smooth wall; it runs out only where the row ends.",
                "Auf ein gebautes Bahnstück gesetzt (Gerade, Gefälle oder Kurve, jede Breite), erhöht sie die Bande, auf die du zielst, um 1,6 m: Ein schneller Schlitten fährt hoch an ihr entlang, statt darüber hinaus. "
                + "Aufsätze auf benachbarten Stücken verbinden sich zu einer langen, glatten Wand; flach aus läuft sie nur, wo die Reihe endet."),
            ("sledpad_boost", "Boost pad", "Boostfeld"),
            ("sledpad_boost_desc", "Laid on a run: a sled riding over it is pushed on for two seconds, a little past the run's top speed.",
                                      "Auf eine Bahn gelegt: Ein Schlitten, der darüber fährt, wird zwei Sekunden lang angeschoben, ein wenig über das Höchsttempo der Bahn hinaus."),
            ("sledpad_boost2", "Strong boost pad", "Turbofeld"),
            ("sledpad_boost2_desc", "Like a boost pad, but pushes almost twice as hard.",
                                       "Wie ein Boostfeld, schiebt aber fast doppelt so stark."),
            ("sledpad_slow", "Slow pad", "Bremsfeld"),
            ("sledpad_slow_desc", "Laid on a run: a sled riding over it is braked hard for a moment.",
                                     "Auf eine Bahn gelegt: Ein Schlitten, der darüber fährt, wird einen Moment lang kräftig gebremst."),
            ("sledpad_jump", "Hop pad", "Hüpffeld"),
            ("sledpad_jump_desc", "Laid on a run or a field: a sled riding over it hops a metre into the air.",
                                     "Auf eine Bahn oder ein Feld gelegt: Ein Schlitten, der darüber fährt, hüpft einen Meter in die Luft."),
            ("sledpad_bounce", "Jump pad", "Sprungfeld"),
            ("sledpad_bounce_desc", "Throws a sled riding over it straight up, about 6 m, keeping its speed along the way: up onto a run or a field higher up. Put a landing pad where it comes down.",
                                       "Wirft einen Schlitten, der darüber fährt, senkrecht nach oben, etwa 6 m, mit seinem Tempo nach vorn: hinauf auf eine höher gelegene Bahn oder ein Feld. Wo er herunterkommt, gehört ein Landefeld hin."),
            ("sledpad_bounce2", "Big jump pad", "Großes Sprungfeld"),
            ("sledpad_bounce2_desc", "Like a jump pad, but throws the sled about 12 m up. Coming down from that high, it needs a landing pad.",
                                        "Wie ein Sprungfeld, wirft den Schlitten aber etwa 12 m hoch. Von so weit oben braucht er ein Landefeld."),
            ("sledpad_slush", "Slush field", "Sulzfeld"),
            ("sledpad_slush_desc", "A field of wet slush, 3.6 by 6 m: a sled on it is braked hard all the way across, down to walking pace (a slow pad brakes only for a moment).",
                                      "Ein Feld aus nassem Sulz, 3,6 × 6 m: Ein Schlitten wird darauf die ganze Strecke über kräftig gebremst, bis auf Schritttempo (ein Bremsfeld bremst nur kurz)."),
            ("sledprop_bumper", "Bumper post", "Prallpfosten"),
            ("sledprop_bumper_desc", "A padded post: a sled running into it is thrown back off it, unharmed.",
                                        "Ein gepolsterter Pfosten: Ein Schlitten, der dagegen fährt, wird zurückgeworfen, ohne Schaden."),
            ("sledprop_wall", "Moving wall", "Wanderwand"),
            ("sledprop_wall_desc", "A padded wall sliding to and fro on its rail, 8 m across the way, every 6 seconds: wait for the gap or go round it. Held over a run it stands across it. It shoves a sled aside, it never breaks one.",
                                      "Eine gepolsterte Wand, die auf ihrer Schiene alle 6 Sekunden 8 m quer über die Bahn hin und her fährt: die Lücke abpassen oder außen herum. Über eine Bahn gehalten, steht sie quer zu ihr. Sie schiebt einen Schlitten weg, zerbricht ihn aber nie."),
            ("sledprop_spinner", "Spinning bar", "Drehbalken"),
            ("sledprop_spinner_desc", "A padded bar, 5 m long, turning round a post once every 5 seconds: slip past behind it. It shoves a sled aside, it never breaks one.",
                                         "Ein gepolsterter Balken, 5 m lang, der sich alle 5 Sekunden einmal um einen Pfosten dreht: hinter ihm vorbeischlüpfen. Er schiebt einen Schlitten weg, zerbricht ihn aber nie."),
            ("sledpad_landing", "Landing pad", "Landefeld"),
            ("sledpad_landing_desc", "A padded field, 3.6 by 6 m, on a run, a field or the ground: a sled coming down on it takes no harm from the drop, and its riders stay on and ride on.",
                                        "Ein gepolstertes Feld, 3,6 × 6 m, auf einer Bahn, einem Feld oder dem Boden: Ein Schlitten, der darauf landet, nimmt keinen Schaden vom Sturz, und seine Fahrer bleiben sitzen und fahren weiter."),
            ("sledprop_bale", "Straw bale", "Strohballen"),
            ("sledprop_bale_desc", "An obstacle or a soft wall: a sled running into it is stopped, but never breaks.",
                                      "Ein Hindernis oder eine weiche Wand: Ein Schlitten, der hineinfährt, wird gestoppt, geht aber nie kaputt."),
            ("sledprop_pole", "Slalom pole", "Slalomstange"),
            ("sledprop_pole_desc", "Set them in a row for a slalom: a sled brushing one bends it and loses a little speed.",
                                      "In einer Reihe aufgestellt für einen Slalom: Ein Schlitten, der eine streift, biegt sie und verliert etwas Tempo."),
            ("sledrace_board", "Scoreboard", "Bestenliste"),
            ("sledrace_board_desc", "Shows the best times of every track in the world, or the ten best of one track (E: its name). The finishes keep the times.",
                                       "Zeigt die Bestzeiten aller Strecken der Welt oder die zehn besten einer Strecke (E: ihr Name). Die Ziele merken sich die Zeiten."),
            ("sledrace_board_wait", "…", "…"),
            ("sledrace_board_all", "Best times", "Bestzeiten"),
            ("sledrace_board_track", "Best times · {0}", "Bestzeiten · {0}"),
            ("sledrace_board_none", "No times yet", "Noch keine Zeiten"),
            ("sledrace_board_shows", "Shows the track {0}", "Zeigt die Strecke {0}"),
            ("sledrace_board_shows_all", "Shows every track", "Zeigt alle Strecken"),
            ("sledrace_board_name", "Choose the track (empty: all)", "Strecke wählen (leer: alle)"),
            ("sled_paint", "Paint it: {0}", "Lackieren: {0}"),
            ("sled_paint_red", "red", "Rot"),
            ("sled_paint_blue", "blue", "Blau"),
            ("sled_paint_yellow", "yellow", "Gelb"),
            ("sled_paint_green", "green", "Grün"),
            ("sled_paint_black", "black", "Schwarz"),
            ("sled_paint_white", "white", "Weiß"),
            ("sled_paint_orange", "orange", "Orange"),
            ("sled_paint_purple", "purple", "Violett"),
            ("sled_paint_silver", "silver", "Silber"),
            ("sled_paint_teal", "teal", "Petrol"),
            ("sled_bob", "Racing bob", "Rennbob"),
            ("sled_bob_desc", "A competition bob for two: a painted shell round the crew, a long covered nose, steel runners and push bars. "
                                 + "On a run the fastest of all sleds, its top speed almost a third higher; off a run heavy and slow. "
                                 + "The pilot leans into the run, the brakeman tucks in behind. N paints it another colour. Room for one small bag.",
                              "Ein Wettkampfbob für zwei: eine lackierte Schale um die Mannschaft, eine lange geschlossene Nase, Stahlkufen und Schiebebügel. "
                                 + "Auf der Bahn der schnellste aller Schlitten, sein Höchsttempo fast ein Drittel höher; abseits der Bahn schwer und langsam. "
                                 + "Der Pilot legt sich in die Bahn, der Bremser duckt sich dahinter. N lackiert ihn in einer anderen Farbe. Platz für eine kleine Tasche."),
            ("sledrun_desc_kicker", "Throws the sled into the air at 28°, a metre above the run. Land on a steep piece or a slope: on flat ground the drop counts.",
                                       "Wirft den Schlitten mit 28° in die Luft, einen Meter über der Bahn. Auf einem steilen Stück oder Hang landen: Auf flachem Boden zählt die Fallhöhe."),
            ("sledrun_desc_brake", "Straw on the floor: the sled slows down and stops. The end of a run.",
                                      "Stroh auf dem Boden: Der Schlitten wird langsamer und bleibt stehen. Das Ende einer Bahn.")
        };

        /// <summary>
        /// Must run once the localization manager is available. It is the only place these tables
        /// reach the game, so a key not added here falls back to whatever Localize returns for an
        /// unknown token.
        /// </summary>
        public static void Register()
        {
            // The localization object comes from Jotunn's manager. Both language tables below are
            // added to this one object.
            var loc = LocalizationManager.Instance.GetLocalization();
            // Each language gets its own dictionary, filled in a single pass over the combined
            // entries, so the English and German tables always hold the same set of keys.
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();
            // Texts come first, then the generated track labels, then the kit piece, gate and
            // block names. Enumerating TrackNames here is what actually reads Core.TrackSpec.All
            // and builds every label, including any NewName fallbacks.
            foreach (var (key, textEn, textDe) in
                Texts.Concat(TrackNames())
                     .Concat(Track.Kit.KitPieces.Names())
                     .Concat(Track.Kit.KitGate.Names())
                     .Concat(Track.Kit.KitBlock.Names()))
            {
                // The indexer overwrites instead of throwing on a duplicate key. If two sources
                // share a key, the later one in the concatenation wins: KitBlock over KitGate over
                // KitPieces over track labels over Texts.
                en[key] = textEn;
                de[key] = textDe;
            }
            // The language names "English" and "German" are the keys Jotunn files these tables
            // under; text in any other language is not provided here.
            loc.AddTranslation("English", en);
            loc.AddTranslation("German", de);
        }

        /// <summary>Look up a message, with optional formatting arguments.</summary>
        public static string T(string token, params object[] args)
        {
            // Tokens are looked up with the "$" prefix, which the keys registered above lack.
            // Without a Localization instance the bare token is returned unchanged, so
            // T("sled_cargo") then yields "sled_cargo" instead of "Cargo".
            string text = Localization.instance != null
                ? Localization.instance.Localize("$" + token)
                : token;
            // Without arguments, the text skips string.Format entirely, so braces in it stay
            // literal and no format error can occur.
            if (args == null || args.Length == 0) return text;
            try
            {
                // The placeholders are filled by position with the current culture. For example,
                // T("sled_msg_run", 120, 45, 30) gives "Run: 120 m, top speed 45 km/h, 30 m down"
                // in English.
                return string.Format(text, args);
            }
            catch (System.FormatException)
            {
                // A FormatException occurs when a placeholder index exceeds the arguments given or
                // the braces are malformed. For example, T("sled_msg_run", 5) cannot fill {1} and
                // {2}. In that case the localized text is returned with its placeholders intact,
                // not an exception.
                return text;
            }
        }
    }
}
