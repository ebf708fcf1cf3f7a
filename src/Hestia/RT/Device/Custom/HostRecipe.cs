/*
 * Keeps four slots of recipe data in parallel arrays, where one index across all four arrays
 * describes one slot.
 */
namespace Torrozo.Hestia.RT.Device.Custom
{
    public class HostRecipe
    {
        public string[] RecipeName;
        public int[] Level;
        public bool[] NeedProcess;
        public bool[] HasResponse;

        public HostRecipe()
        {
            Clear();
        }

        public void Clear()
        {
            // Clear allocates new arrays, so every slot starts with a null name, zero level and
            // false flags.
            RecipeName = new string[4];
            Level = new int[4];
            NeedProcess = new bool[4];
            HasResponse = new bool[4];
            
        }

    }
}
