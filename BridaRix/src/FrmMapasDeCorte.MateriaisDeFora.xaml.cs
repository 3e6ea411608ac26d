/*
 * Finds material codes that fewer than two of the chosen cutting maps can supply, and appends each
 * map supplying such a code to a grouped cut map. A map supplies a code when the code is not in
 * that map's excluded set and MapaAgrupado.FacasDoMaterial returns at least one knife for it. The
 * grouped map is changed in place, then passed to OferecerLoteDoRestante.
 */
using BridaRix.Application.Interfaces;
using BridaRix.Application.Services;
using BridaRix.Application.UseCases.Excel;
using BridaRix.Application.UseCases.Pieces;
using BridaRix.Corel;
using BridaRix.Corel.Nesting;
using BridaRix.Domain.Accessories;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using BridaRix.Domain.Pieces;
using BridaRix.Infrastructure.Persistence.Perfil;
using BridaRix.Infrastructure.Persistence.Perfil.Pieces;
using BridaRix.Infrastructure.UI;
using BridaRix.UI.Dialogs;
using BridaRix.UI.Services;
using BridaRix.UI.Theming;
using IS_Nesting;
using IS_Nesting.Core.Literal;
using IS_Nesting.Exports;
using IS_Nesting.Exports.Textos;
using System;
using BridaRix.Corel.Connection;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CorelTools = BridaRix.Corel.CorelDrawHelpers;

namespace BridaRix
{
    public partial class FrmMapasDeCorte : Window
    {
        /// <summary>
        /// deFora holds, per found map, the codes to leave out; a map missing from it excludes
        /// nothing. When no map qualifies, nothing is added and OferecerLoteDoRestante is not
        /// called.
        /// </summary>
        private void OferecerMateriaisDeFora(List<string> codigos,
            Dictionary<MapaEncontrado, HashSet<string>> deFora,
            List<MapaEncontrado> escolhidos,
            MapaDeCorte agrupado)
        {
            // Returns the dictionary's own set when present, so entries built below share that
            // instance; otherwise a new empty set on each call.
            HashSet<string> CodigosDeForaDe(MapaEncontrado m)
            {
                if (!deFora.TryGetValue(m, out var codigosDeFora))
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return codigosDeFora;
            }

            // A code with zero or one supplying map counts as scarce. Example: M1 has knives for A
            // and B, M2 only for A; A has two suppliers and B one, so only B is kept.
            var poucos = codigos
                .Where(c => escolhidos.Count(m => !CodigosDeForaDe(m).Contains(c)
                    && MapaAgrupado.FacasDoMaterial(m.Mapa, c).Count > 0) < 2)
                .ToList();

            // Pairs each chosen map with every code it supplies, then keeps only pairs for scarce
            // codes; in the example this leaves just (M1, B).
            var byg = escolhidos
                .Where(m => codigos.Any(c => !CodigosDeForaDe(m).Contains(c)
                    && MapaAgrupado.FacasDoMaterial(m.Mapa, c).Count > 0))
                .SelectMany(m => codigos
                    .Where(c => !CodigosDeForaDe(m).Contains(c)
                        && MapaAgrupado.FacasDoMaterial(m.Mapa, c).Count > 0)
                    .Select(c => new { m, c, Entrada = MapaAgrupado.EmAgrupado(m.Mapa, c) }))
                .Where(x => poucos.Contains(x.c))
                .ToList();
            if (byg.Count == 0) return;

            // A map supplying several scarce codes is added once, as decided by MapaEncontrado
            // equality under Distinct.
            foreach (var m in byg.Select(x => x.m).Distinct())
            {
                // Without a numbering grouping, the entry falls back to size 1 starting at 0.
                var agrupamento = AgrupamentoDeNumeracao.DoMapa(
                    m.Mapa, ProjetoDo(m)?.Projeto);
                agrupado.Mapas.Add(new MapaAgrupado.Entrada
                {
                    Mapa = m.Mapa,
                    Arquivo = m.Arquivo,
                    AgrupamentoTamanho = agrupamento?.Tamanho ?? 1,
                    AgrupamentoInicio = agrupamento?.Inicio ?? 0,
                    CodigosDeFora = CodigosDeForaDe(m),
                });
            }

            // Runs after the scarce maps are appended, so the batch offer sees them in agrupado.
            OferecerLoteDoRestante(agrupado);
        }
    }
}
