/*
 * Holds a fibre category for a cable, set to CATEGORY_UNDEFINED until a caller assigns another.
 */
using TesterInterfaceBase;

namespace TesterCicada
{
    public class MantisFiberCable
    {
        public MantisFiberCable()
        {
            this.Category = FiberCategory.CATEGORY_UNDEFINED;
        }

        public FiberCategory Category;
    }
}
