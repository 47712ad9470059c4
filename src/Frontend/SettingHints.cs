/*
 * turns a setting's label and current value into the hover hint shown for it. For composes
 * candidate keys from the label and the lowercased value, then checks each candidate in a fixed
 * order: build-flavoured variants first, then the plain entry, then the bare label as a catch-all,
 * and returns the first hit or null. Online is a separate path for online settings: it looks up
 * the "online."-prefixed entries in All directly, ignores the build flags, and hands back
 * caller-supplied text on a miss. All is the one shared, read-only table, filled once when the
 * type initializes; For works on whatever table it is handed, so it can be used with All or with
 * any other table.
 */
using System;
using System.Collections.Generic;

namespace MphRecomp.Frontend;

// hover hints for settings. keys join a setting or action label with "." and
// its value, lowercased: "renderscale.100%". a bare label key serves every
// value that has no entry of its own
public static class SettingHints
{
    // tries "key.value" then "key"; for each, a public build prefers ".public",
    // a desktop build ".desktop", before the plain entry
    public static string? For(IReadOnlyDictionary<string, string> table, string key,
        string value, bool publicBuild, bool desktop)
    {
        // only the value is lowercased here, so the key must already match the table's lowercase
        // keys; a key like "RenderScale" would never hit. Spaces and symbols in the value are kept
        // as they are, so "During Match" becomes "preparereplays.during match" and "100%" becomes
        // "renderscale.100%". A null value makes ToLowerInvariant throw, so callers must always
        // pass a string.
        string lower = key + "." + value.ToLowerInvariant();
        // the value-specific key is checked in full, with all its flavours, before the bare key is
        // tried. A ".public" or ".desktop" entry for the bare label therefore never beats a plain
        // entry for the exact value. For example, For(All, "importgames", "x", true, false) tries
        // "importgames.x.public" and then "importgames.x", misses both, and then finds
        // "importgames.public". Likewise, For(All, "helmetopacity", "50%", false, false) misses
        // "helmetopacity.50%" and falls back to the bare "helmetopacity" see-through text.
        // Meanwhile "100%" and "0%" get their own entries.
        foreach (string k in new[] { lower, key })
        {
            // the public variant is checked before the desktop one, so when both flags are set a
            // ".public" entry wins. A public desktop build only sees a ".desktop" hint where no
            // ".public" entry exists for the same candidate.
            if (publicBuild && table.TryGetValue(k + ".public", out string? pub))
            {
                return pub;
            }
            // reached only when the build is not public or no ".public" entry exists. For example,
            // with desktop set, "crashlog" resolves to the "crashlog.desktop" wording (opening the
            // report folder) instead of the plain one about sharing.
            if (desktop && table.TryGetValue(k + ".desktop", out string? wide))
            {
                return wide;
            }
            // the unflavoured entry is the fallback for any build. It is the only entry checked
            // for a candidate when both flags are false.
            if (table.TryGetValue(k, out string? hint))
            {
                // the hint is returned exactly as stored. Entries such as "samussuit", "menuart"
                // and "matchmusic" still contain the "{name}" marker, so filling it in is left to
                // whoever displays the text.
                return hint;
            }
        }
        // null means neither the value key nor the bare key, in any flavour, was found. Callers
        // must handle that case, since this method gives no default text.
        return null;
    }

    // hint for an online setting, keyed by its label without spaces and its
    // value; falls back to the given text when there is none
    public static string Online(string label, string value, string own)
        => All.TryGetValue("online." + label.Replace(" ", "") + "." + value, out string? hint)
            ? hint : own;

    /// <summary>
    /// the table is built once from the initializer and exposed only through the read-only
    /// interface. Keys use the default ordinal, case-sensitive comparison, which is why every key
    /// is written in lowercase and For lowercases the value. The indexer-style initializer assigns
    /// through the setter, so a repeated key would silently keep the last text instead of throwing.
    /// Bare keys like "fieldofview", "framerate" or "readoutopacity" cover every value without its
    /// own entry; for example "fieldofview.110" has a vanilla-specific hint while any other angle
    /// falls back to the general one. The "online." entries are reached through Online, which
    /// builds keys from the label with spaces removed but not lowercased, and the value left
    /// unchanged. So Online("push to talk", "on", own) finds "online.pushtotalk.on", while a
    /// capitalised label or value misses and returns own.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> All =
        new Dictionary<string, string>
    {
        ["samussuit.orig"] = "samus uses her vanilla suit in campaign.",
        ["samussuit"] = "samus wears {name} in campaign. changes her model and morph ball.",
        ["importgames"] = "make hd suits, morph balls and arm cannons from your own metroid prime discs.",
        ["importgames.public"] =
            "make hd suits and morph balls from your own metroid prime discs.",
        ["campaigntroopertype"] = "the trooper armour your trooper campaign files wear.",
        ["campaignsyluxtype.original"] = "your sylux campaign files play his vanilla look.",
        ["campaignsyluxtype.beyond sylux"]
            = "your sylux campaign files wear beyond's sylux: his body, lockjaw and shock coil.",
        ["campaignsyluxtype"] = "the sylux look your sylux campaign files wear.",
        ["camera.first"] = "vanilla first person view in campaign.",
        ["camera.third"] = "third person camera behind samus in campaign. shows her suit's body.",
        ["cameraside.right"] = "third person camera over your hunter's right shoulder.",
        ["cameraside.left"] = "third person camera over your hunter's left shoulder.",
        ["maplook.map"] = "pause map uses the game's own map models. press y in the map to switch.",
        ["maplook.detailed"] = "pause map shows every room's real shape. press y in the map to switch.",
        ["mapmode.prime"] =
            "only shows rooms you've been in. move freely, d-pad jumps between rooms.",
        ["mapmode.hunters"] = "vanilla pause map.",
        ["logbookscans.vanilla"] = "the ship's logbook lists what the game does.",
        ["altformhop.on"] = "in campaign, the alt hop button hops any alt form up to bomb jump height. the rooms have no helper pads.",
        ["altformhop.off"] = "no alt form hop in campaign. the other hunters get helper jump pads where they need them.",
        ["logbookscans.all"] = "the logbook's object page also lists doors, shields, switches and every other scan. percentages don't change.",
        ["matchcamera.first"] = "vanilla first person view in matches. online is always first person.",
        ["matchcamera.third"] = "third person camera behind your hunter in bot and lan matches. online is always first person.",
        ["unlocks.vanilla"] = "hunters and arenas unlock like vanilla.",
        ["unlocks.all"] = "all hunters and arenas are unlocked.",
        ["recordreplays.on"] = "records every bot match. keeps the last ten.",
        ["recordreplays.off"] = "matches aren't recorded.",
        ["preparereplays.during match"] = "sets up each replay for instant skipping while you play, in the background.",
        ["preparereplays.after match"] = "sets up each replay for instant skipping when the match ends.",
        ["preparereplays.off"] = "a replay gets set up for instant skipping the first time you watch it.",
        ["showipaddress.on"] = "ip addresses show in the lan menus.",
        ["showipaddress.off"] = "hides every ip address on screen so it never shows on stream. you can still host and join listed games, typing an address needs this on.",
        ["showname.on"] = "your name shows as normal.",
        ["showname.off"] = "your name shows as HUNTER on your screen only. others still see your real name. editing it needs this on.",
        ["showfriendcode.on"] = "your friend code shows as normal.",
        ["showfriendcode.off"] = "hides your friend code and backup code on your screen. friends still work as normal.",
        ["arenabackground.on"] = "a random arena shows live behind the title screen, then blurred behind the menus.",
        ["arenabackground.off"] = "the menu art shows behind the menus.",
        ["secondhuntlogo.on"] = "the second hunt logo shows under the game's logo on the main menu.",
        ["secondhuntlogo.off"] = "only the game's logo on the main menu.",
        ["holidaymode.off"] = "no snow.",
        ["holidaymode.on"] = "snow falls in the open-air parts of every room. only you see it.",
        ["holidaymode.auto"] = "snow falls in the open-air parts of every room from december 1 to january 6. only you see it.",
        ["death.vanilla"] = "hunters die as in the game.",
        ["death.first hunt"] = "a hunter's body collapses to the floor and stays there until the respawn, as in first hunt's multiplayer. morph balls die as in the game.",
        ["death.ragdoll"] = "a hunter's body falls limp, pushed by the shot that killed it, and lies there until the respawn. when you die, your camera follows your body, then hands you the free camera once it lands. turned on during a match, it starts from the next match. morph balls die as in the game.",
        ["vanillaorbs.on"] = "the game's blue death orbs also rise in the hunter's shape over the falling body.",
        ["vanillaorbs.off"] = "only the falling body, no death orbs.",
        ["menuart.original"] = "the original ds samus art behind the menus.",
        ["menuart.shuffle"] = "a random imported suit behind the menus each time you start the game.",
        ["menuart"] = "samus in {name} behind the menus.",
        ["hud.prime"] = "adds a mini map of the room you're in, top right, in campaign.",
        ["hud.ds"] = "vanilla hud in campaign, no mini map.",
        ["campaignradar.on"] = "radar top left shows nearby enemies in campaign. in multiplayer it follows show hunters on radar.",
        ["radarpickups.on"] = "multiplayer radar shows all nearby pickups, even with show hunters on radar off. campaign radar never shows pickups.",
        ["radarpickups.off"] = "radar shows no pickups. with show hunters on radar also off, there's no radar in multiplayer.",
        ["campaignradar.off"] = "no radar in campaign. in multiplayer it follows show hunters on radar.",
        ["hudsway.on"] = "hud sways slightly when you turn, like vanilla.",
        ["hudsway.off"] = "hud stays still when you turn.",
        ["shotindicator.true"] = "points at whoever shot you and follows them as you turn.",
        ["shotindicator.ds"] = "vanilla hit flash in one of four spots around the screen.",
        ["shotindicator.off"] = "no hit direction flash.",
        ["helmetopacity.100%"] = "helmet frame is solid, like vanilla.",
        ["helmetopacity.0%"] = "no helmet frame. readouts have their own opacity.",
        ["helmetopacity"] = "helmet frame is see-through. readouts have their own opacity.",
        ["visoropacity.100%"] = "vanilla visor tint.",
        ["visoropacity.0%"] = "no visor tint. scan visor isn't affected.",
        ["visoropacity"] = "visor tint is lighter than vanilla. scan visor isn't affected.",
        ["readoutopacity.100%"] = "health, ammo and beam readouts at full strength, like vanilla.",
        ["readoutopacity.0%"] = "health, ammo and beam readouts are hidden.",
        ["readoutopacity"] = "health, ammo and beam readouts are see-through.",
        ["lockreadoutstovisor.on"] = "readouts use visor opacity. readout opacity follows it.",
        ["lockreadoutstovisor.off"] = "readouts have their own opacity, separate from the visor.",
        ["fieldofview.110"] = "vanilla view, 110 degrees on a 16:9 screen. zoom and third person stay the same.",
        ["aimview.instant"] = "the view turns with your aim right away, with no lag behind touch, gyro, mouse or stick.",
        ["aimview.classic"] = "vanilla view. it eases after your aim, so the reticle swings out when you turn fast.",
        ["fieldofview"] = "how wide the view is in degrees on a 16:9 screen (vanilla is 110). zoom and third person scale with it.",
        ["lineart.smooth"] = "hud line art redrawn as clean lines, traced from your rom.",
        ["lineart.pixel"] = "hud line art as the original ds pixels.",
        ["framerate.display"] = "frame rate matches your screen (vsync). game logic always runs at 60.",
        ["framerate.unlimited"] = "draws as many frames as your device can. game logic always runs at 60.",
        ["framerate"] = "caps the frame rate at this number. game logic always runs at 60.",
        ["smoothframes.on"] = "smooths aim, camera and movement above 60 fps.",
        ["smoothframes.off"] = "no smoothing above 60 fps. each game frame holds until the next.",
        ["renderscale.50%"] = "the 3d view at half your screen's resolution: softest, lightest on the gpu. the hud stays sharp.",
        ["renderscale.75%"] = "the 3d view at 75% of your screen's resolution: a little softer, lighter on the gpu. the hud stays sharp.",
        ["renderscale.100%"] = "the 3d view at your screen's own resolution.",
        ["renderscale.125%"] = "the 3d view at 125% of your screen's resolution: smoother edges, heavier on the gpu.",
        ["renderscale.150%"] = "the 3d view at 150% of your screen's resolution: smoother edges, heavier on the gpu.",
        ["renderscale.200%"] = "the 3d view at twice your screen's resolution: smoothest edges, heaviest on the gpu.",
        ["sfxvolume"] = "sound effects volume, 0 to 9. changes live.",
        ["musicvolume"] = "music volume, 0 to 9. changes live.",
        ["voicevolume"] = "how loud other players' voice chat is, 0 to 200%. changes live.",
        ["musicquality.orig"] = "original ds music, as is. changes live.",
        ["musicquality.orig+fix"] = "original ds music with clicks and clipping fixed. changes live.",
        ["musicquality.hq+fix"] = "higher quality music with clicks and clipping fixed. changes live.",
        ["musicquality.hq+tone"] = "higher quality music with clicks and clipping fixed, keeping the ds's treble. changes live.",
        ["matchmusic.arena"] = "each arena plays its own music.",
        ["matchmusic.shuffle"] = "a random song each match, from the songs you have on in arena songs.",
        ["matchmusic"] = "every match plays {name}.",
        ["menumusic.original"] = "main menu plays its vanilla music.",
        ["menumusic.shuffle"] = "main menu plays a random song each time, from the songs you have on in menu songs.",
        ["menumusic"] = "main menu plays {name}.",
        ["musicpicker.on"] = "adds a music row to match rules so you can pick each match's song.",
        ["musicpicker.off"] = "no music row in match rules.",
        ["extras"] = "play the first hunt demo you imported as its own game.",
        ["firsthuntpieces.vanilla"] = "first hunt plays like the original cart, with its own music and objects.",
        ["firsthuntpieces.second hunt"] = "everything below uses second hunt's version.",
        ["firsthuntpieces.mixed"] = "some settings below use first hunt's own, some use second hunt's.",
        ["fhmenumusic.first hunt"] = "first hunt's menus play their own music.",
        ["fhmenumusic.second hunt"] = "first hunt's menus play your second hunt menu music.",
        ["fhtrainingmusic.first hunt"] = "first hunt's training levels (regulator, morph ball, survivor) play their own music.",
        ["fhtrainingmusic.second hunt"] = "first hunt's training levels (regulator, morph ball, survivor) play second hunt's music.",
        ["fhmatchmusic.first hunt"] = "first hunt's multiplayer levels play their own music.",
        ["fhmatchmusic.second hunt"] = "first hunt's multiplayer levels play your second hunt match music.",
        ["fhobjects.first hunt"] = "first hunt's objects, like jump pads, use their own models.",
        ["fhobjects.second hunt"] = "first hunt's objects, like jump pads, use second hunt's models.",
        ["fhmenuscreens.one"] = "first hunt's two ds screens combined into one.",
        ["fhmenuscreens.two"] = "first hunt's two ds screens side by side.",
        ["datafolder.appdata"] = "settings, saves, replays, mods and your online identity live in your windows user folder. press to move them beside the game; it restarts.",
        ["datafolder.portable"] = "settings, saves, replays, mods and your online identity live in a data folder beside the game, to carry it on a usb stick. press to move them to your windows user folder; it restarts.",
        ["skipbootlogos.on"] = "the game starts without the nintendo and actimagine screen and the esrb notice.",
        ["skipbootlogos.off"] = "the nintendo and actimagine screen and the esrb notice show when the game starts, like on the ds.",
        ["skipintro.on"] = "also skips the nintendo presents logos and the intro movie. the game starts at touch to start.",
        ["skipintro.off"] = "the nintendo presents logos and the intro movie play when the game starts.",
        ["updatealerts.on"] = "checks github for a newer second hunt when the game starts and shows it on the main menu.",
        ["updatealerts.off"] = "only checks for updates when you press check for updates.",
        ["updates"] = "checks github for a newer second hunt now and installs it.",
        ["friendreplays.on"] = "friends can send you replays online. they wait in the shared section of replays until you download or delete them.",
        ["friendreplays.off"] = "nobody can send you replays.",
        ["crashlog"] = "if the app crashed, share the latest crash report with the developer. no personal data.",
        ["crashlog.desktop"] = "if the game crashed, opens the folder with the latest crash report to send to the developer. no personal data.",
        ["sharelog"] = "share this session's log with the developer, like right after a bad online match. no personal data.",
        ["sharelog.desktop"] = "saves this session's log and opens its folder to send to the developer, like after a bad match. no personal data.",
        ["credits"] = "who made the tools and libraries this app uses, and their licences.",
        ["controlspage.new"] = "options > controls and the ship's options open the new control customizer.",
        ["controlspage.classic"] = "options > controls and the ship's options open the vanilla stylus and dual mode boxes.",
        ["statustext.on"] = "fps, timings and scoreboard at the top left during gameplay. l3 cycles it.",
        ["statustext.off"] = "no status text during gameplay.",
        ["developer.on"] = "shows the dev tools button below.",
        ["developer.off"] = "hides the dev tools button.",
        ["devtools"] = "developer launcher: trophy viewers, rooms, animations, music a/b.",
        // online settings, looked up through Online
        ["online.findablebyname.on"] = "others can find you by searching your name.",
        ["online.findablebyname.off"] = "you don't show up when others search your name.",
        ["online.voicechat.on"] = "talk and listen in online lobbies and matches.",
        ["online.voicechat.off"] = "voice chat off. you can't hear others and they can't hear you.",
        ["online.pushtotalk.on"] = "hold r3 or tap talk to speak.",
        ["online.pushtotalk.off"] = "open mic. your voice sends whenever you speak.",
        ["online.chat.on"] = "see and send chat in online lobbies and matches.",
        ["online.chat.off"] = "chat off. you won't see messages and can't send any.",
        ["online.duckmusic.on"] = "music lowers while others talk, then comes back.",
        ["online.duckmusic.off"] = "music volume stays the same while others talk.",
        ["online.noextrapickupgames.on"] = "hides games with extra pickups (pirate blaster). you can't join them.",
        ["online.noextrapickupgames.off"] = "games with extra pickups (pirate blaster) show up and can be joined.",
        ["online.noextracharactergames.on"] = "hides games with trooper or dark samus. you can't join them.",
        ["online.noextracharactergames.off"] = "games with trooper or dark samus show up and can be joined.",
        ["online.noextraarenagames.on"] = "hides games in imported arenas (echoes). you can't join or search for them.",
        ["online.noextraarenagames.off"] = "games in imported arenas (echoes) show up and can be joined or searched for.",
    };
}
