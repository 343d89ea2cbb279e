/*
 * Callback signatures shared across the app: firmware update progress as an int percent, graph
 * touch points, a changed recipe, an awaitable image delete by url, and load completion.
 */
using System.Threading.Tasks;
using SkiaSharp;

namespace Melderio
{
    public delegate void FirmwareUpdateProgressHandler(int percent);
    public delegate void GraphTouchesBeganHandler(SKPoint point);
    public delegate void GraphTouchesMovedHandler(SKPoint point);
    public delegate void GraphTouchesEndedHandler();
    public delegate void RecipeChangedHandler(MelderioRecipe recipe);
    public delegate Task ImageDeleteHandler(string url);
    public delegate void FinishedLoadingDelegate();
}
