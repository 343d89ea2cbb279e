/*
 * Static helpers that walk up the element tree to an enclosing page and pop several pages off a
 * navigation stack in one step.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace Melderio
{
	public static class FormsHelpers{

		public static T FindParentPage<T>(Element element)
		{
		    Element parent = element.Parent;
			// This matches the exact runtime type only, so an ancestor that is a subclass of T is
			// passed over.
			while (parent != null && parent.GetType() != typeof(T)){
				parent = parent.Parent;
			}
			if (parent == null) {
				throw new Exception (String.Format ("FindParentPage: Parent {0} not found for element {1}", typeof(T), element));
			}
			return (T)(object)parent;		    
		}

		public static async Task PopTo(Page page, uint numToPop)
		{
			if (numToPop > 0)
			{
				// The loop removes the page just below the top numToPop-1 times and then pops the
				// top. For example, stack A,B,C,D with numToPop 3 leaves A. Removal is skipped
				// once only two pages remain, so the root stays.
				for (int i = 1; i < numToPop; i++) 
				{
					if (page.Navigation.NavigationStack.Count > 2) {
						page.Navigation.RemovePage (page.Navigation.NavigationStack [page.Navigation.NavigationStack.Count-2]);
					}
				}
				await page.Navigation.PopAsync ();
			}
		}
	}
}
