/*
 * Enumerates four plot positions: Corner, MidBlock, Interior and Island.
 */
namespace Normero.Features.Urban.Services;

public enum PlotPosition
{
    Corner,
    MidBlock,
    Interior,
    Island
}
