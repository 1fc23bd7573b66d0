using System;

namespace PuzzleSolver
{
    public class Tone
    {
        private float _r;
        public float R
        {
            get { return _r; }
            set { _r = value; }
        }

        private float _g;
        public float G
        {
            get { return _g; }
            set { _g = value; }
        }

        private float _b;
        public float B
        {
            get { return _b; }
            set { _b = value; }
        }

        private int _ocurrences;
        /// <summary>
        /// Veces que aparece en la celda.
        /// </summary>
        public int Ocurrences
        {
            get { return _ocurrences; }
            set { _ocurrences = value; }
        }

        /// <summary>
        /// Crea un nuevo tono.
        /// </summary>
        /// <param name="r">El valor de rojo del tono.</param>
        /// <param name="g">El valor de verde del tono.</param>
        /// <param name="b">El valor de azul del tono.</param>
        public Tone(float r, float g, float b)
        {
            _r = r;
            _g = g;
            _b = b;

            _ocurrences = 0;
        }

        /// <summary>
        /// Calcula la distancia Euclídea entre este Tono y el tono ajeno.
        /// </summary>
        /// <param name="t">El Tono con el cual se calcula la distancia..</param>
        /// <returns>La distancia Euclídea entre ambos tonos.</returns>
        public float Compare(Tone t)
        {
            return (float)Math.Sqrt
                (
                  (_r - t.R) * (_r - t.R) +
                  (_g - t.G) * (_g - t.G) +
                  (_b - t.B) * (_b - t.B)
                );
        }
    }
}
