namespace NorbeTra.Domain.Geometria
{
    /// <summary>
    /// Ponto no plano (em mm), antes de converter pra coordenada do Corel.
    /// </summary>
    public struct Ponto2D
    {
        /// <summary>
        /// The values are in mm; the offset is added and the result goes straight to the document,
        /// which is set to mm.
        /// </summary>
        public double X { get; }
        public double Y { get; }

        public Ponto2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            // Prints up to three decimals, so 1.23456 shows as 1.235.
            return string.Format("({0:0.###}, {1:0.###})", X, Y);
        }
    }
}
