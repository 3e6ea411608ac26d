using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Elementos
{
    /// <summary>
    /// As medidas CONHECIDAS: os diâmetros de vazador e os pinos (interno/externo).
    /// Montado do ConfiguracoesDeElementosModel.
    /// </summary>
    public class CatalogoDeMedidas
    {
        public List<double> Vazadores { get; set; } = new List<double>();
        public List<PinoDoCatalogo> Pinos { get; set; } = new List<PinoDoCatalogo>();

        public static CatalogoDeMedidas De(ConfiguracoesDeElementosModel c)
        {
            var catalogo = new CatalogoDeMedidas();
            if (c == null) return catalogo;

            // Nonpositive values and duplicates are dropped; the list is sorted ascending.
            catalogo.Vazadores = (c.VazadoresDiametrosMm ?? new List<double>())
                .Where(d => d > 0)
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            catalogo.Pinos.Add(new PinoDoCatalogo
            {
                Nome = "Pino de gabaritação",
                InternoMm = c.PinoGabaritacaoDiametroInternoMm,
                ExternoMm = c.PinoGabaritacaoDiametroExternoMm
            });
            catalogo.Pinos.Add(new PinoDoCatalogo
            {
                Nome = "Pino-mola",
                InternoMm = c.PinoMolaDiametroInternoMm,
                ExternoMm = c.PinoMolaDiametroExternoMm
            });

            // Sem par interno/externo não dá para casar o pino: zero não casa nada por acaso.
            catalogo.Pinos = catalogo.Pinos
                .Where(p => p.InternoMm > 0 && p.ExternoMm > 0)
                .ToList();

            return catalogo;
        }

        /// <summary>
        /// Dois círculos com os diâmetros interno e externo de um pino, na mesma página e com o
        /// mesmo centro (até 0,1 mm), viram PINO. Medida parecida isolada continua como está.
        /// </summary>
        public void MarcarPinos(IList<ElementoRastreado> achados, double toleranciaMm)
        {
            // Only circles can pair; measures that are not circles are ignored.
            var circulos = achados.Where(a => a.Medida?.Forma == FormaGeometrica.Circulo).ToList();

            foreach (var pino in Pinos)
            {
                // When the interior and exterior diameters are closer than twice the tolerance,
                // one circle can fall in both lists; the x != interno test stops it pairing with
                // itself.
                var internos = circulos.Where(a => Math.Abs(a.Medida.DiametroMm - pino.InternoMm) <= toleranciaMm).ToList();
                var externos = circulos.Where(a => Math.Abs(a.Medida.DiametroMm - pino.ExternoMm) <= toleranciaMm).ToList();

                foreach (var interno in internos)
                {
                    // Takes the first concentric match, so extra matching rings stay unmarked. The
                    // 0.1 mm centre tolerance is fixed, unlike the diameter tolerance.
                    var externo = externos.FirstOrDefault(x => x != interno
                        && x.Pagina == interno.Pagina
                        && Math.Abs(x.Medida.CentroXMm - interno.Medida.CentroXMm) <= 0.1
                        && Math.Abs(x.Medida.CentroYMm - interno.Medida.CentroYMm) <= 0.1);
                    if (externo != null)
                    {
                        // A circle marked for one pin can be marked again by a later pin in the
                        // list, which overwrites it.
                        interno.Tipo = externo.Tipo = TipoDeElementoRastreado.Pino;
                        interno.DetalheDoTipo = pino.Nome + " · interno";
                        externo.DetalheDoTipo = pino.Nome + " · externo";
                    }
                }
            }
        }

        public class PinoDoCatalogo
        {
            public string Nome;
            public double InternoMm;
            public double ExternoMm;
        }
    }
}
