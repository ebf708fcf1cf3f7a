using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;

namespace Torrozo.Hestia.RT.Device.Custom
{
    public enum HostRespStatus
    {
        Unknown,
        Successful,
        Failed
    }

    /// <summary>
    /// The rails' requests to the host; slot i of HostRecipe holds the host's answer for rail
    /// index i.
    /// </summary>
    public static class Fa
    {
        public const string EventRecipeRequest = "RecipeRequest";

        public static readonly HostRecipe HostRecipe = new HostRecipe();

        public static void RequestRecipe(int railIndex, string tag)
        {
            HostRecipe.RecipeName[railIndex] = null;
            HostRecipe.Level[railIndex] = 0;
            HostRecipe.NeedProcess[railIndex] = false;
            HostRecipe.HasResponse[railIndex] = false;

            EV.Notify(EventRecipeRequest, new SerializableDictionary<string, string>
            {
                { "RailIndex", railIndex.ToString() },
                { "MaterialTag", tag ?? "" }
            });
        }
    }
}
