/*
 * Holds the shaman's spoken lines as fixed string arrays, grouped by occasion: greetings,
 * farewells, idle chatter, night and backstory remarks, contract offers with their follow-ups, and
 * news of map marks. Nothing here runs any logic; other code picks lines from these arrays. Idle
 * gathers the four chatter groups into one jagged array.
 */
using BepInEx;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace ChildrenOfTheAncientHeart;

// Lines for the shaman.
internal static class CwanyTexts
{
    /// <summary>
    /// Welcome lines, all of them warnings or price jokes aimed at the visitor.
    /// </summary>
    internal static readonly string[] Greeting =
    {
        "What? Oh. A customer. Trophies out, eyes off the cart.",
        "Don't touch the cart. Everything is counted.",
        "Well, well. Somebody with a purse. Or without. We'll see.",
        "Stay where you are. Hands where I can see them.",
        "You again. Good. You still owe me for looking last time.",
        "Closer, closer. Not that close.",
        "If you came to browse, browsing has a fee."
    };

    /// <summary>
    /// Parting lines, each one sending the visitor back out to hunt or deliver.
    /// </summary>
    internal static readonly string[] Farewell =
    {
        "Go on, then. The beasts won't skin themselves.",
        "Don't die out there. Not before you deliver.",
        "Off you go. And bring something worth my time.",
        "Leaving already? Good. More air for me."
    };

    /// <summary>
    /// Complaints about age, the cart and the endless walking; this is the first of the four groups
    /// in Idle.
    /// </summary>
    internal static readonly string[] Grumble =
    {
        "My back aches, the wheel creaks, and nobody pays for the trouble.",
        "Round and round like a fool. At least here nobody counts my steps.",
        "Things used to be better. They're still things. Just worse.",
        "My knees were old before your grandfather was born.",
        "Walk, pull, walk, pull. And they call this freedom.",
        "One day I'll sit down. One day. Not today, sitting is for the paid.",
        "This altar hums at night. Bad for sleep. Good for business."
    };

    /// <summary>
    /// Cart talk; because Idle holds this array itself, lines added here join the chatter pool.
    /// </summary>
    internal static readonly string[] Wares =
    {
        "Old junk, trinkets, bargains! For you, it costs more.",
        "Everything I carry is nearly new. Nearly.",
        "Looking at my cart? Looking costs too.",
        "That chest? Locked. That one? Also locked. Stop asking.",
        "Half of this is priceless. The other half I haven't priced yet.",
        "Careful with that sack. It's worth more than your boots.",
        "I don't sell rubbish. I sell history. Slightly damp history."
    };

    /// <summary>
    /// Lines about money and payment, the third group in Idle.
    /// </summary>
    internal static readonly string[] Greed =
    {
        "For free I can spit at your feet, at most.",
        "Honest trade? I've heard of it. They say someone went broke on it.",
        "A coin saved is a coin I took from somebody else.",
        "Generosity is a disease. I've never caught it.",
        "I count everything twice. Once for me, once against you.",
        "Pay first. Then we're friends."
    };

    /// <summary>
    /// Talk about trophies and hunting, the last group in Idle.
    /// </summary>
    internal static readonly string[] Hunting =
    {
        "Heads, horns, hides. Somebody always buys a dead thing.",
        "A troll skull makes a fine stool. So a buyer tells me.",
        "The greydwarves steal from me. So I steal from them. Fair is fair.",
        "Wolves don't haggle. That's why I like them dead.",
        "You do the hunting, I do the counting. Everyone does what they're good at.",
        "Don't bring me chewed trophies. I can tell."
    };

    /// <summary>
    /// Remarks about the dark; this group is not part of Idle.
    /// </summary>
    internal static readonly string[] Night =
    {
        "Dark already. The lantern costs oil, you know.",
        "At night the eyes in the forest get bolder. Stay near the light. My light.",
        "Even the dead keep better hours than my customers."
    };

    /// <summary>
    /// Backstory about serving Renrarel, leaving the castle and burying valuables in chests; this
    /// group is also kept out of Idle.
    /// </summary>
    internal static readonly string[] Lore =
    {
        "Renrarel... pah. Years I served him, and not one copper. Always staring up and muttering.",
        "If Renrarel had watched his doors the way he watched his stars, I wouldn't be dragging this cart today. Heh, heh.",
        "They threw me out of the castle. Me! So I left. At night. With full pockets.",
        "Valuables? What valuables? ...I buried them in chests, here and there. Can't even remember where all of them are.",
        "When I ran, I took whatever glittered. The rest sits in chests and waits. Not for you."
    };

    /// <summary>
    /// Each entry has exactly one {0} slot, the form that string.Format fills with a single
    /// argument; a literal brace added here would need doubling under such a call.
    /// </summary>
    internal static readonly string[] Offer = { "I've got work. Bring me: {0}. I'll pay. Somehow.", "Want to earn? {0}. And don't ask what for.", "A buyer is waiting for this: {0}. You fetch, I count.", "Simple job, even for you: {0}." };
    /// <summary>
    /// Lines scolding a delivery that is not complete, spoken in broken speech.
    /// </summary>
    internal static readonly string[] Waiting = { "Am no fool, anymore!", "Cwany counts. Cwany always counts. Not all here!", "Empty hands, empty deal. Off with you!", "Half a job is no job. Come back when is done!" };
    /// <summary>
    /// Lines for handing over a payment from the cart.
    /// </summary>
    internal static readonly string[] Done = { "Here. Something off the cart. Don't look at it too long.", "Old junk for you. Good junk! Mostly.", "Take it. Kept it two hundred years, never needed it anyway.", "Catch! Fell off the cart, so now it's yours.", "My loss. Take it and tell no one I was generous.", "This was under the sacks. Smells a bit. Still works.", "Payment! Dug it out from the bottom of the cart myself.", "There. Been hauling that around since before your grandfather. Your turn." };
    /// <summary>
    /// Lines for adding a castle scrap to a payment.
    /// </summary>
    internal static readonly string[] Part = { "And this... found it in the cart. From the castle, still. No use to me.", "I'll throw in this piece of scrap. Just don't ask where I got it.", "Hm. This too. Stole it fair and square, long ago. Take it before I change my mind." };

    /// <summary>
    /// Lines announcing that the road to the castle is now marked on the map.
    /// </summary>
    internal static readonly string[] Way =
    {
        "Ha! It came back to me - the road to the castle. It is on your map now. Go on, go and annoy Renrarel for me. Heh, heh.",
        "Wait. The way up to the castle... I remember it again. Marked it on your map. Go and make Renrarel angry. He hates visitors.",
        "Now I know where I ran from. The castle is on your map. Go and spoil Renrarel' day - tell him Cwany sends his regards."
    };

    /// <summary>
    /// Lines announcing a rough map mark for something lying about.
    /// </summary>
    internal static readonly string[] Rumor =
    {
        "And listen. I heard of something lying about. Marked it on your map. Roughly.",
        "One more thing. A fat find, they say. Somewhere in that circle. Don't ask how I know.",
        "I'll scratch a mark on your map. Something old is waiting there. Or was."
    };

    /// <summary>
    /// Holds references to the four chatter arrays, not copies, so any edit to those arrays shows
    /// here too; Night and Lore are kept apart.
    /// </summary>
    internal static readonly string[][] Idle = { Grumble, Wares, Greed, Hunting };
}
