/*
 * Keeps a stock of offcut plates together with a log of movements. Registrar appends a timestamped
 * movement signed with the current user and machine, then trims the log. Achar looks up a plate by
 * code and size in either orientation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    public class MovimentoDeRetalho
    {
        public string Quando { get; set; }
        public string Tipo { get; set; }
        public string Codigo { get; set; }
        public double LarguraMm { get; set; }
        public double ComprimentoMm { get; set; }
        public int Quantidade { get; set; }
        public string Mapa { get; set; }
        public string Quem { get; set; }
        public string Observacao { get; set; }
    }

    public class EstoqueDeRetalhos
    {
        public List<PlacaDeRetalho> Placas { get; set; } = new List<PlacaDeRetalho>();
        public List<MovimentoDeRetalho> Movimentos { get; set; } = new List<MovimentoDeRetalho>();

        public int VersaoFicha { get; set; } = 1;

        public void Registrar(string tipo, string codigo, double largura, double comprimento, int quantidade, string mapa, string observacao)
        {
            Movimentos.Add(new MovimentoDeRetalho
            {
                Quando = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Tipo = tipo, Codigo = codigo, LarguraMm = largura, ComprimentoMm = comprimento,
                Quantidade = quantidade, Mapa = mapa,
                Quem = Environment.UserName + " @ " + Environment.MachineName,
                Observacao = observacao
            });
            // Drops the oldest entries from the front so that only the newest 2000 remain. For
            // example, at 2001 entries the first one is removed.
            if (Movimentos.Count > 2000) Movimentos.RemoveRange(0, Movimentos.Count - 2000);
        }

        public PlacaDeRetalho Achar(string codigo, double largura, double comprimento)
        {
            // Codes are compared trimmed and case-insensitive, with null treated as empty. Each
            // side may differ by up to 1 mm, and width and length may be swapped, so a 600x300
            // plate matches a query for 300x600.5. Returns the first match or null.
            return Placas.FirstOrDefault(p => p != null
                && string.Equals((p.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && ((Math.Abs(p.LarguraMm - largura) <= 1 && Math.Abs(p.ComprimentoMm - comprimento) <= 1)
                    || (Math.Abs(p.LarguraMm - comprimento) <= 1 && Math.Abs(p.ComprimentoMm - largura) <= 1)));
        }
    }
}
