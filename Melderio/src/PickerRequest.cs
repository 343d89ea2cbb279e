
/*
 * Carries the choices made while moving through the picker pages (meat, cut, recipe, session,
 * probe, user) and mode flags that change how those pages behave. NumberToPop counts pages pushed
 * by the flow.
 */
namespace Melderio
{
    public class PickerRequest
    {
        public Meat Meat;
        public Cut Cut;
        public MelderioRecipe Recipe;
        public MelderioSession Session;
        public MelderioProbe Probe;
        public MelderioUser User;
        public bool PickForRecipe;
        public bool PickForNewSession;
        public bool ShowQuickstart;
        public uint NumberToPop = 0;

        /// <summary>
        /// Copies every field into a new request, so a page can change flags or NumberToPop on the
        /// copy without changing the original.
        /// </summary>
        public PickerRequest Clone()
        {
            return new PickerRequest
            {
                Meat = Meat,
                Cut = Cut,
                Recipe = Recipe,
                Session = Session,
                Probe = Probe,
                User = User,
                PickForRecipe = PickForRecipe,
                PickForNewSession = PickForNewSession,
                ShowQuickstart = ShowQuickstart,
                NumberToPop = NumberToPop,
            };
        }
    }
}
