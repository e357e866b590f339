// Stand-in for AForge's Complex number (AForge.NET is served by no registry here).
namespace AForge
{
    public struct Complex
    {
    }
}
