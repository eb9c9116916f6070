/*
 * Stand-in for the MoreCompany mod: only its plug-in class, since the plug-in only asks whether it is
 * loaded.
 */
using BepInEx;

namespace MoreCompany
{
    [BepInPlugin("me.swipez.melonloader.morecompany", "MoreCompany", "1.0.0")]
    public class MoreCompanyPlugin : BaseUnityPlugin
    {
    }
}
