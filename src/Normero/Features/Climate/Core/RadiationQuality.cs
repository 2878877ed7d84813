/*
 * Three quality levels, Preview, Standard and High, numbered 0 to 2.
 */
namespace Normero.Features.Climate.Core
{
    public enum RadiationQuality { Preview, Standard, High }
}
