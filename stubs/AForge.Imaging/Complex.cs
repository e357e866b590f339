// Stand-in for AForge's Complex number (AForge.NET is served by no registry here).
namespace AForge
{
    /// <summary>
    /// A complex number, the element type of a <see cref="AForge.Imaging.ComplexImage"/>.
    /// </summary>
    public struct Complex
    {
        /// <summary>
        /// Real part.
        /// </summary>
        public double Re;

        /// <summary>
        /// Imaginary part.
        /// </summary>
        public double Im;
    }
}
