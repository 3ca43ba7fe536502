/*
 * Stand-in for the program's EncodedStrings class, which hides the code's own strings. It decodes
 * nothing: each GetStringN() answers a placeholder made from its own number, shaped as its callers
 * use it: a token such as "S25" for names, "(S332)" for a parameter list, and the token followed
 * by "{0} {1} ..." for a format string.
 */
namespace App.Strings
{
    internal static class EncodedStrings
    {
        internal static string GetString19() => "S19";
        internal static string GetString24() => "S24";
        internal static string GetString25() => "S25";
        internal static string GetString30() => "S30";
        internal static string GetString147() => "S147";
        internal static string GetString148() => "S148";
        internal static string GetString149() => "S149";
        internal static string GetString150() => "S150";
        internal static string GetString151() => "S151";
        internal static string GetString152() => "S152";
        internal static string GetString153() => "S153";
        internal static string GetString154() => "S154";
        internal static string GetString155() => "S155";
        internal static string GetString156() => "S156";
        internal static string GetString157() => "S157";
        internal static string GetString158() => "S158";
        internal static string GetString159() => "(S159)";
        internal static string GetString160() => "S160";
        internal static string GetString161() => "S161";
        internal static string GetString162() => "S162";
        internal static string GetString163() => "S163";
        internal static string GetString164() => "S164";
        internal static string GetString165() => "S165 {0} {1} {2}";
        internal static string GetString166() => "S166";
        internal static string GetString167() => "S167";
        internal static string GetString168() => "S168 {0}";
        internal static string GetString169() => "S169";
        internal static string GetString170() => "S170";
        internal static string GetString171() => "S171 {0} {1}";
        internal static string GetString172() => "S172 {0}";
        internal static string GetString173() => "S173";
        internal static string GetString174() => "S174";
        internal static string GetString175() => "S175 {0}";
        internal static string GetString176() => "S176";
        internal static string GetString177() => "S177";
        internal static string GetString178() => "S178";
        internal static string GetString179() => "S179";
        internal static string GetString180() => "S180";
        internal static string GetString181() => "S181";
        internal static string GetString182() => "S182";
        internal static string GetString183() => "S183";
        internal static string GetString184() => "S184";
        internal static string GetString185() => "S185 {0}";
        internal static string GetString186() => "S186";
        internal static string GetString187() => "S187";
        internal static string GetString188() => "S188";
        internal static string GetString189() => "S189";
        internal static string GetString190() => "S190";
        internal static string GetString191() => "S191";
        internal static string GetString192() => "S192";
        internal static string GetString193() => "S193 {0}";
        internal static string GetString194() => "S194";
        internal static string GetString195() => "S195";
        internal static string GetString196() => "S196";
        internal static string GetString197() => "S197";
        internal static string GetString198() => "S198";
        internal static string GetString199() => "S199 {0}";
        internal static string GetString200() => "S200";
        internal static string GetString201() => "S201";
        internal static string GetString202() => "S202";
        internal static string GetString203() => "S203";
        internal static string GetString204() => "S204";
        internal static string GetString205() => "S205";
        internal static string GetString206() => "S206";
        internal static string GetString332() => "(S332)";
        internal static string GetString351() => "S351";
        internal static string GetString352() => "S352";
        internal static string GetString358() => "(S358)";
        internal static string GetString359() => "(S359)";
        internal static string GetString375() => "S375";
        internal static string GetString376() => "S376";
        internal static string GetString381() => "S381";
        internal static string GetString382() => "S382";
        internal static string GetString383() => "S383";
        internal static string GetString384() => "S384";
        internal static string GetString385() => "S385";
        internal static string GetString386() => "S386";
        internal static string GetString387() => "S387";
    }
}
