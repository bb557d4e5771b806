/*
 * Groups three LPR inputs from one capture sequence: an image with flash, one without, and a
 * second image with flash. They are stored as public fields and can be changed after construction.
 */
namespace QualaZo.LPR.Interface
{
    public class MultipleLprArguments
    {
        public LprArguments ImageWithFlash1;
        public LprArguments ImageWithoutFlash;
        public LprArguments ImageWithFlash2;

        public MultipleLprArguments(
            LprArguments lprArgumentWithFlash1,
            LprArguments lprArgumentWithoutFlash,
            LprArguments lprArgumentWithFlash2
        )
        {
            ImageWithFlash1 = lprArgumentWithFlash1;
            ImageWithoutFlash = lprArgumentWithoutFlash;
            ImageWithFlash2 = lprArgumentWithFlash2;
        }
    }
}
