using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BridaRix.Domain
{
    /// <summary>
    /// Configuracoes para nomeacao e marcacao automatica.
    /// </summary>
    public class ConfiguracoesDeNomeacaoModel
    {
        /// <summary>
        /// Modelos de peca disponíveis ao nomear (ex.: "3.2.60").
        /// </summary>
        public List<string> Modelos { get; set; }

        /// <summary>
        /// Classes permitidas (Frente, Trás, Lateral D, Lateral E, Capuz, etc.).
        /// </summary>
        public List<string> Classes { get; set; }

        /// <summary>
        /// Tipos de peça, cada um associado à camada onde as curvas dessas peças ficam.
        /// </summary>
        public List<TipoPecaConfig> TiposPeca { get; set; }

        /// <summary>
        /// Elementos de corte possíveis.
        /// </summary>
        public List<string> Elementos { get; set; }

        public List<string> Camadas { get; set; }

        /// <summary>
        /// Cor CMYK de cada Numeração.
        /// </summary>
        public List<NumeracaoCorConfig> NumeracaoCores { get; set; }

        /// <summary>
        /// Nomes das faixas de progressão ativas.
        /// </summary>
        public List<string> FaixasDeProgressaoAtivas { get; set; }

        /// <summary>
        /// Faixas declaradas (nome + numMin + numMax).
        /// </summary>
        public List<FaixaDeProgressao> FaixasDeProgressao { get; set; }

        /// <summary>
        /// Biblioteca de esquemas de piques, cada um com seus códigos e cores por Numeração.
        /// </summary>
        public List<EsquemaDePiques> EsquemasDePiques { get; set; }

        /// <summary>
        /// Nome do esquema de piques ativo.
        /// </summary>
        public string EsquemaDePiquesAtivo { get; set; }

        /// <summary>
        /// Altura (mm) da onda usada na marcação.
        /// </summary>
        public double AlturaDaOndaMm { get; set; }

        /// <summary>
        /// Regra de formatacao do nome da Tag de Nome (configuravel na aba Config).
        /// </summary>
        public RegraDaTagDeNome RegraDaTagDeNome { get; set; }
    }

    public class TipoPecaConfig
    {
        public string Nome { get; set; }

        /// <summary>
        /// Camada/contorno onde as curvas de peças desse tipo são gravadas.
        /// </summary>
        public string Camada { get; set; }

        public override string ToString() => $"{Nome}  →  {Camada}";
    }

    public class NumeracaoCorConfig
    {
        public int Numeracao { get; set; }
        public string CorCmyk { get; set; }

        public override string ToString() => $"{Numeracao}: {CorCmyk}";
    }

    public class EsquemaDePiques
    {
        public string Nome { get; set; }

        /// <summary>Quantidade de posições de pique de cada código do esquema.</summary>
        public int QuantidadeDePosicoes { get; set; } = CodigoDePiques.QuantidadeDePosicoes;

        /// <summary>
        /// Código de cada Numeração do esquema.
        /// </summary>
        public List<NumeracaoCodigoConfig> Codigos { get; set; }

        /// <summary>Cor de cada Numeração do esquema.</summary>
        public List<NumeracaoCorConfig> Cores { get; set; }

        public override string ToString() => Nome;
    }

    public class NumeracaoCodigoConfig
    {
        public int Numeracao { get; set; }

        /// <summary>"^"/"-" por posição do pique.</summary>
        public string Codigo { get; set; }

        public override string ToString() => $"{Numeracao}: {Codigo}";
    }

    /// <summary>
    /// Regra de formatacao da TAG DE NOME aplicada pelo Nomear: formato + o que
    /// remover e a caixa, tudo configuravel na aba Config.
    /// </summary>
    public class RegraDaTagDeNome
    {
        public const string CaixaPascal = "Pascal";
        public const string CaixaCamel = "Camel";
        public const string CaixaMaiusculas = "Maiusculas";
        public const string CaixaMinusculas = "Minusculas";
        public const string CaixaManter = "Manter";
        public const string FormatoPadrao = "#{Peca}-{Numeracao}";

        public string Formato { get; set; } = FormatoPadrao;
        public bool RemoverAcentos { get; set; } = true;
        public bool RemoverEspacosEEspeciais { get; set; } = true;

        /// <summary>Pascal | Camel | Maiusculas | Minusculas | Manter (ver OpcoesDeCaixa).</summary>
        public string Caixa { get; set; } = CaixaPascal;

        /// <summary>Copia para editar na tela.</summary>
        public RegraDaTagDeNome Copia() => (RegraDaTagDeNome)MemberwiseClone();

        /// <summary>
        /// Valida o formato da tag: {Peca} obrigatorio e so com campos conhecidos.
        /// false + erro = formato invalido.
        /// </summary>
        public static bool ValidarFormato(string formato, out string erro)
        {
            erro = null;
            if (string.IsNullOrWhiteSpace(formato))
            {
                erro = "Tag de Nome: informe o formato (ex.: #{Peca}-{Numeracao}).";
                return false;
            }
            // Campos[0] must stay "{Peca}"; this check depends on the order of that list. The
            // match ignores case, so "{peca}" also passes.
            if (formato.IndexOf(Campos[0].Key, StringComparison.OrdinalIgnoreCase) < 0)
            {
                erro = "Tag de Nome: o formato precisa ter o campo {Peca}.";
                return false;
            }

            var semCampos = formato;
            foreach (var campo in Campos)
                semCampos = SubstituirSemCaixa(semCampos, campo.Key, "");
            // After every known key is removed, any leftover brace means a stray brace or an
            // unknown field such as "{Cor}".
            if (semCampos.Contains("{") || semCampos.Contains("}"))  // chave solta ou campo desconhecido
            {
                erro = "Tag de Nome: campo desconhecido no formato. Use só "
                       + string.Join(", ", Campos.Select(c => c.Key)) + ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Monta o nome completo com a regra atual (formato vazio = formato padrão).
        /// </summary>
        public string Montar(string tipoDePeca, int numeracao, string modelo = null)
        {
            // A blank Formato falls back to the default, so Montar works even if the saved rule
            // was never validated.
            var formato = string.IsNullOrWhiteSpace(Formato) ? FormatoPadrao : Formato;

            // Limpeza (acentos/espaços/caixa): só no pedaço que vem da peça. O formato e
            // os separadores do usuário não passam pela limpeza. Comparação SEM diferenciar
            // maiusculas/minusculas nas chaves.
            var resultado = SubstituirSemCaixa(formato, "{Peca}", Limpar(tipoDePeca));                  // peça
            resultado = SubstituirSemCaixa(resultado, "{Numeracao}",
                numeracao.ToString(CultureInfo.InvariantCulture));       // numeração
            resultado = SubstituirSemCaixa(resultado, "{Modelo}", Limpar(modelo, aplicarCaixa: false));  // modelo

            return resultado;
        }

        /// <summary>Aplica acentos/espacos/caixa conforme a regra.</summary>
        public string Limpar(string nome) => Limpar(nome, aplicarCaixa: true);

        /// <summary>
        /// Limpeza com caixa (Pascal/Camel/Maiusculas/Minusculas/Manter). Cada sequencia de
        /// letras/numeros forma uma palavra. Removendo espacos e especiais as palavras sao
        /// juntadas num token unico; senao os separadores ficam na posicao original.
        /// </summary>
        private string Limpar(string nome, bool aplicarCaixa)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            var texto = nome.Trim();
            if (RemoverAcentos) texto = SemAcentos(texto);

            // Separa palavras (letras/numeros) dos separadores (espacos/caracteres especiais).
            var palavras = new List<string>();
            var palavraAtual = new StringBuilder();
            // separadores always receives one entry each time a word starts, so its count equals
            // palavras' count and separadores[i] can be indexed beside combinado[i] below.
            var separadores = new List<string>();   // separadores[i] vem ANTES da palavra i
            var separadorAtual = new StringBuilder();
            foreach (var c in texto)
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (palavraAtual.Length == 0) { separadores.Add(separadorAtual.ToString()); separadorAtual.Clear(); }
                    palavraAtual.Append(c);
                }
                else
                {
                    if (palavraAtual.Length > 0) { palavras.Add(palavraAtual.ToString()); palavraAtual.Clear(); }
                    separadorAtual.Append(c);
                }
            }
            if (palavraAtual.Length > 0) palavras.Add(palavraAtual.ToString());
            var sufixo = separadorAtual.ToString();   // ficou depois da ultima palavra

            // Input made only of symbols, e.g. "--", yields "" when separators are removed,
            // otherwise the trimmed text unchanged.
            if (palavras.Count == 0) return RemoverEspacosEEspeciais ? "" : texto;

            var combinado = palavras.Select((p, i) => aplicarCaixa ? Caixa_(p, i) : p).ToList();

            // Example with Pascal: "lateral d" becomes "LateralD"; with separators kept it becomes
            // "Lateral D".
            if (RemoverEspacosEEspeciais) return string.Concat(combinado);   // remove tudo, 1 token
            // Mantem os separadores do input na posicao.
            var sb = new StringBuilder();
            for (int i = 0; i < combinado.Count; i++)
            {
                sb.Append(separadores[i]).Append(combinado[i]);   // = separador + palavra
            }
            sb.Append(sufixo);
            return sb.ToString();
        }

        private string Caixa_(string palavra, int indice)
        {
            switch (Caixa)
            {
                case CaixaMaiusculas:
                    return palavra.ToUpperInvariant();
                case CaixaMinusculas:
                    return palavra.ToLowerInvariant();
                case CaixaManter:
                    return palavra;
                case CaixaCamel:
                    // Example: "CONTRAFORTE lateral" gives "contraforteLateral". Normal lowercases
                    // all-caps words first so they recapitalise consistently.
                    return indice == 0 ? PrimeiraMinuscula(Normal(palavra)) : PrimeiraMaiuscula(Normal(palavra));
                default: // Pascal
                    return PrimeiraMaiuscula(Normal(palavra));
            }
        }

        /// <summary>Palavra de mais de uma letra toda em maiusculas vira minuscula, para
        /// Pascal/Camel recapitalizarem de forma consistente; o resto fica intacto.</summary>
        private static string Normal(string palavra)
            => palavra.Length > 1
               && palavra.Where(char.IsLetter).All(char.IsUpper)
                     ? palavra.ToLowerInvariant() : palavra;

        private static string PrimeiraMaiuscula(string p) => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1);
        private static string PrimeiraMinuscula(string p) => p.Length == 0 ? p : char.ToLowerInvariant(p[0]) + p.Substring(1);

        /// <summary>
        /// Remove acentos (diacriticos) preservando cedilha: "Alça" -> "Alca".
        /// Decompoe na forma D, descarta as marcas NonSpacingMark, troca as letras
        /// compostas que nao sao acento e recompoe na forma C.
        /// </summary>
        public static string SemAcentos(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return texto ?? "";
            var sb = new StringBuilder();
            var testeFormD = texto.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < testeFormD.Length; i++)
            {
                var c = testeFormD[i];
                // Dropping marks after FormD turns "ç" into "c" too; the cedilla is a nonspacing
                // mark. "Alça" becomes "Alca".
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // o acento
                // These letters do not decompose in FormD, so they are replaced by hand.
                switch (c)
                {
                    case 'ß': sb.Append("ss"); continue;
                    case 'æ': sb.Append("ae"); continue;
                    case 'Æ': sb.Append("AE"); continue;
                    case 'ø': sb.Append('o'); continue;
                    case 'Ø': sb.Append('O'); continue;
                    case 'œ': sb.Append("oe"); continue;
                    case 'Œ': sb.Append("OE"); continue;
                }
                sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Troca o campo sem diferenciar maiusculas/minusculas das chaves (preserva o resto do texto).</summary>
        private static string SubstituirSemCaixa(string texto, string campo, string valor)
        {
            valor = valor ?? "";
            int pos = 0;
            int achou;
            // Resumes after the inserted value so a value that itself contains the key cannot loop
            // forever. Example: "{peca}-{PECA}" with "Sola" gives "Sola-Sola".
            while (pos <= texto.Length && (achou = texto.IndexOf(campo, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                texto = texto.Substring(0, achou) + valor + texto.Substring(achou + campo.Length);
                pos = achou + valor.Length;
            }
            return texto;
        }

        /// <summary>Opções do combo de caixa (valor, texto exibido).</summary>
        public static readonly IList<KeyValuePair<string, string>> OpcoesDeCaixa = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(CaixaPascal,      "CamelCase - iniciais maiúsculas (ContraforteLateral)"),
            new KeyValuePair<string, string>(CaixaCamel,       "camelCase - 1ª minúscula (contraforteLateral)"),
            new KeyValuePair<string, string>(CaixaMaiusculas,  "MAIÚSCULAS (CONTRAFORTELATERAL)"),
            new KeyValuePair<string, string>(CaixaMinusculas,  "minúsculas (contrafortelateral)"),
            new KeyValuePair<string, string>(CaixaManter,      "Como está no cadastro"),
        };

        /// <summary>Campos da TAG (valor, descrição).</summary>
        public static readonly IList<KeyValuePair<string, string>> Campos = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("{Peca}",      "Peça (nome do Contorno)"),
            new KeyValuePair<string, string>("{Numeracao}", "Numeração"),
            new KeyValuePair<string, string>("{Modelo}",    "Modelo"),
        };
    }

    /// <summary>
    /// FAIXAS DE PROGRESSÃO: nome (ex.: Bebê, Infantil, Juvenil, Adulto Feminino,
    /// Completa) + numMin + numMax.
    /// </summary>
    public class FaixaDeProgressao
    {
        public string Nome { get; set; }
        public int NumeroMin { get; set; }
        public int NumeroMax { get; set; }

        public override string ToString() => $"{Nome} ({NumeroMin} a {NumeroMax})";

        /// <summary>Conjunto inicial de faixas.</summary>
        public static readonly List<FaixaDeProgressao> Todas = new List<FaixaDeProgressao>
        {
            new FaixaDeProgressao { Nome = "Bebê",      NumeroMin = 14, NumeroMax = 22 },
            new FaixaDeProgressao { Nome = "Infantil",  NumeroMin = 23, NumeroMax = 32 },
            new FaixaDeProgressao { Nome = "Juvenil",   NumeroMin = 33, NumeroMax = 36 },
            new FaixaDeProgressao { Nome = "Adulto Feminino", NumeroMin = 34, NumeroMax = 42 },
            new FaixaDeProgressao { Nome = "Adulto Masculino", NumeroMin = 38, NumeroMax = 47 },
            new FaixaDeProgressao { Nome = "Completa",  NumeroMin = 14, NumeroMax = 47 },
        };
    }

    /// <summary>
    /// CODIFICAÇÃO DOS PIQUES das numerações: o índice (numeração − 14 + 1) em binário,
    /// MSB primeiro, uma posição de pique por bit: '^' = com pique, '-' = sem pique.
    /// </summary>
    public static class CodigoDePiques
    {
        /// <summary>Quantidade de posições do código padrão.</summary>
        public const int QuantidadeDePosicoes = 6;

        public const int NumeroMinimo = 14;
        public const int NumeroMaximo = 47;

        /// <summary>Capacidade mínima = 3 posições.</summary>
        public const int QuantidadeDePosicoesMinima = 3;

        /// <summary>Capacidade máxima = 12 posições.</summary>
        public const int QuantidadeDePosicoesMaxima = 12;

        public const string NomeEsquemaPadrao = "Padrão";

        /// <summary>Capacidade = 2^N − 1.</summary>
        public static int CapacidadeMaxima(int quantidadeDePosicoes) => (1 << quantidadeDePosicoes) - 1;

        /// <summary>
        /// Bits (MSB primeiro) de uma Numeração, como array de booleanos (true = pique '^').
        /// null fora da faixa.
        /// </summary>
        public static bool[] ObterBits(int numero)
        {
            if (numero < NumeroMinimo || numero > NumeroMaximo) return null;
            // The index starts at 1 so the smallest size is not the empty code. Example: 14 -> 1
            // -> "-----^", 47 -> 34 -> "^---^-".
            int indice = numero - NumeroMinimo + 1;
            // Always uses the default 6 positions, not the scheme's QuantidadeDePosicoes. Range
            // 14..47 needs 34 codes, which fits within 63.
            var bits = new bool[QuantidadeDePosicoes];
            for (int p = 0; p < QuantidadeDePosicoes; p++)
            {
                int bitIndex = QuantidadeDePosicoes - 1 - p;
                // Position 0 holds the most significant bit, so the string reads left to right as
                // binary.
                bits[p] = ((indice >> bitIndex) & 1) == 1;
            }
            return bits;
        }

        /// <summary>Codigo visual: '^' = pique, '-' = sem.</summary>
        public static string ObterCodigoVisual(int numero)
        {
            var bits = ObterBits(numero);
            if (bits == null) return null;
            var chars = new char[bits.Length];
            for (int i = 0; i < bits.Length; i++) chars[i] = bits[i] ? '^' : '-';
            return new string(chars);
        }

        /// <summary>Verifica se o código tem a quantidade padrão de posições e só '^'/'-'.</summary>
        public static bool CodigoValido(string codigo) => CodigoValido(codigo, QuantidadeDePosicoes);

        /// <summary>Verifica o código contra uma quantidade de posições explícita.</summary>
        public static bool CodigoValido(string codigo, int quantidadeDePosicoes)
        {
            // Length must match exactly; a shorter code is rejected rather than padded.
            if (string.IsNullOrEmpty(codigo) || codigo.Length != quantidadeDePosicoes) return false;
            for (int i = 0; i < codigo.Length; i++)
            {
                char c = codigo[i];
                if (c != '^' && c != '-') return false;
            }
            return true;
        }

        /// <summary>Bits de um código visual ('^' = pique, '-' = sem); null se inválido.</summary>
        public static bool[] ObterBitsDoCodigo(string codigo)
        {
            // Unlike CodigoValido, any length is accepted here; only the characters are checked.
            if (string.IsNullOrEmpty(codigo)) return null;
            var bits = new bool[codigo.Length];
            for (int i = 0; i < codigo.Length; i++)
            {
                char c = codigo[i];
                if (c != '^' && c != '-') return null;
                bits[i] = (c == '^');
            }
            return bits;
        }
    }

    /// <summary>
    /// Dados de um objeto do documento e as informações da peça extraídas dele.
    /// </summary>
    public class DadosObjeto
    {
        /// <summary>Nome atual do objeto.</summary>
        public string NomeAtual { get; set; }

        /// <summary>Tipo do objeto.</summary>
        public string TipoObjeto { get; set; }
        public bool IsGroup { get; set; }
        public bool IsCurve { get; set; }
        public string Classe { get; set; }
        public string Versao { get; set; }
        public string Hash { get; set; }

        /// <summary>Agrupamento da peça no encaixe.</summary>
        public int? Agrupamento { get; set; }

        /// <summary>Agrupamento da peça pela numeração.</summary>
        public AgrupamentoDaPeca AgrupamentoDaNumeracao { get; set; }

        /// <summary>Nome da peça.</summary>
        public string NomePeca { get; set; }

        /// <summary>Elemento de corte.</summary>
        public string Elemento { get; set; }

        /// <summary>Tipo da peça.</summary>
        public string TipoPeca { get; set; }

        /// <summary>Identificador do modelo (ex.: "3.2.60").</summary>
        public string Modelo { get; set; }

        /// <summary>Numeração do tamanho da peça.</summary>
        public int? Numeracao { get; set; }

        /// <summary>Simetria — Simétrica | Única.</summary>
        public string Simetria { get; set; }

        /// <summary>Rotação no encaixe.</summary>
        public RotacaoNoEncaixe Rotacao { get; set; }

        /// <summary>Diagnóstico: texto completo do ObjectData da curva do contorno.</summary>
        public string DiagnosticoObjectData { get; set; }
    }

    /// <summary>Simetria da peça: Simétrica | Única.</summary>
    public static class SimetriaDaPeca
    {
        public const string Simetrica = "Simétrica";
        public const string Unica = "Única";
        public static readonly string[] Todos = { Simetrica, Unica };

        /// <summary>Simetria → valor gravado no objectData (null se desconhecido).</summary>
        public static string ParaTag(string valor)
        {
            // Tag values are stored without accents; DaTag reads them ignoring case, but ParaTag
            // needs the exact display text.
            if (valor == Simetrica) return "Simetrica";
            if (valor == Unica) return "Unica";
            return null;
        }

        /// <summary>Valor do objectData → exibição (null se ausente/inválido).</summary>
        public static string DaTag(string valor)
        {
            if (string.Equals(valor, "Simetrica", StringComparison.OrdinalIgnoreCase)) return Simetrica;
            if (string.Equals(valor, "Unica", StringComparison.OrdinalIgnoreCase)) return Unica;
            return null;
        }
    }

    /// <summary>
    /// Resultado do comando Aplicar Marcação Automática: marcas aplicadas + peças puladas
    /// por já terem marcação + problemas.
    /// </summary>
    public class ResultadoAplicacaoAutomatica
    {
        /// <summary>N de marcas inseridas.</summary>
        public int MarcasAplicadas { get; set; }

        /// <summary>Peças puladas por já terem marcação.</summary>
        public List<string> PecasJaMarcadas { get; set; } = new List<string>();

        /// <summary>Peças com problema de modelagem.</summary>
        public List<string> PecasComProblema { get; set; } = new List<string>();

        /// <summary>Diagnóstico por peça.</summary>
        public List<string> Diagnostico { get; set; } = new List<string>();

        /// <summary>Mensagem-resumo.</summary>
        public string Mensagem { get; set; }
    }

    /// <summary>Ponto em coordenadas UV normalizadas.</summary>
    public class PontoUV
    {
        public double U { get; set; }
        public double V { get; set; }
    }

    /// <summary>
    /// Marca personalizada pronta pra aplicar: nome + pontos em UV normalizados + largura em mm.
    /// </summary>
    public class MarcaPersonalizadaPredefinida
    {
        public string Nome { get; set; } = string.Empty;
        public List<PontoUV> Pontos { get; set; } = new List<PontoUV>();

        /// <summary>Largura da marca (mm).</summary>
        public double LarguraMm { get; set; }
    }

    public class ConfiguracoesDeElementosModel
    {
        public double PinoGabaritacaoDiametroInternoMm { get; set; } = 2.4;
        public double PinoGabaritacaoDiametroExternoMm { get; set; } = 8;
        public string PinoGabaritacaoCorInternaCmyk { get; set; } = "100,0,0,0";
        public string PinoGabaritacaoCorExternaCmyk { get; set; } = "0,100,0,0";

        public double PinoMolaDiametroInternoMm { get; set; } = 2;
        public double PinoMolaDiametroExternoMm { get; set; } = 5.1;
        public string PinoMolaCorInternaCmyk { get; set; } = "90,0,0,0";
        public string PinoMolaCorExternaCmyk { get; set; } = "0,100,0,0";

        public List<double> VazadoresDiametrosMm { get; set; } = new List<double> { 2, 2.5, 3, 3.5, 4, 4.5, 5 };
        public double PiqueAlturaMm { get; set; } = Geometria.CalculadoraDeOndaDePique.BumpHeight;
    }

    /// <summary>
    /// Resultado do comando Nomear: ok/falha + mensagem resumida (UI exibe).
    /// </summary>
    public class ResultadoNomeacao
    {
        public bool Ok { get; set; }
        public string Mensagem { get; set; }

        public static ResultadoNomeacao Sucesso(string mensagem)
        {
            return new ResultadoNomeacao { Ok = true, Mensagem = mensagem };
        }

        public static ResultadoNomeacao Erro(string mensagem)
        {
            return new ResultadoNomeacao { Ok = false, Mensagem = mensagem };
        }
    }

    /// <summary>
    /// Resultado do comando Substituir Peças: total de peças reconstruídas + problemas.
    /// </summary>
    public class ResultadoReconstrucao
    {
        /// <summary>Total de peças reconstruídas.</summary>
        public int PecasReconstruidas { get; set; }

        /// <summary>Peças com problema.</summary>
        public List<string> PecasComProblema { get; set; } = new List<string>();

        /// <summary>Peças cuja forma não foi reconhecida.</summary>
        public List<string> FormasNaoReconhecidas { get; set; } = new List<string>();
    }

    /// <summary>
    /// Configurações de exportação: filtros, filtro ativo, última pasta e modo de arquivos.
    /// </summary>
    public class ConfiguracoesDeExportacaoModel
    {
        public List<FiltroDeExportacao> Filtros { get; set; }
        public string FiltroAtivo { get; set; }
        public string UltimaPasta { get; set; }
        public string ModoArquivos { get; set; }
    }

    /// <summary>Modo de arquivos da exportação.</summary>
    public static class ModosDeArquivo
    {
        public const string PorTipoDePeca = "Um arquivo por tipo de peça";
        public const string PorPeca = "Um arquivo por peça (numeração)";
        public const string Unico = "Tudo num arquivo só";
        public static readonly string[] Todos = { PorTipoDePeca, PorPeca, Unico };
    }

    /// <summary>
    /// Filtro de exportação para arquivo de produção (DXF/PLT): quais elementos saem e
    /// em que cor.
    /// </summary>
    public class FiltroDeExportacao
    {
        /// <summary>Elemento que carrega a tag de nome da peça.</summary>
        public const string ElementoTagNomeGbos = "TagNomeGbos";

        /// <summary>Nome do filtro exibido na lista.</summary>
        public string Nome { get; set; }

        /// <summary>Formato final do arquivo (DXF ou PLT).</summary>
        public string Formato { get; set; }

        /// <summary>Máquina de destino.</summary>
        public string Maquina { get; set; }

        /// <summary>Tolerância de linearização de curvas em mm.</summary>
        public double ToleranciaMm { get; set; }

        /// <summary>Tratamento de textos: "Converter em curvas" ou "Manter como texto".</summary>
        public string TextosComo { get; set; }

        /// <summary>
        /// Regras de elementos selecionados + cor de saída de cada um.
        /// </summary>
        public List<RegraDeElemento> Elementos { get; set; }

        /// <summary>
        /// Regras de diâmetro (apenas para "Por diâmetro").
        /// </summary>
        public List<CorPorDiametro> Diametros { get; set; }

        /// <summary>
        /// Cores por classe.
        /// </summary>
        public List<CorPorClasse> Classes { get; set; }

        public override string ToString() => Nome;
    }

    /// <summary>
    /// Modos de cor aplicados na exportação.
    /// </summary>
    public static class ModosDeCor
    {
        public const string Fixa = "Cor fixa";
        public const string PorDiametro = "Por diâmetro";
        public const string Original = "Cor original";
        public static readonly string[] Todos = { Fixa, PorDiametro, Original };
    }

    /// <summary>Modos de tratamento de texto no DXF exportado.</summary>
    public static class ModosDeTexto
    {
        public const string Curvas = "Converter em curvas";
        public const string Texto = "Manter como texto";
        public static readonly string[] Todos = { Curvas, Texto };
    }

    /// <summary>Formatos suportados na exportação.</summary>
    public static class FormatosDeExportacao
    {
        public const string Dxf = "DXF";
        public const string Plt = "PLT";
        public static readonly string[] Todos = { Dxf, Plt };
    }

    /// <summary>
    /// Regra de filtro por ELEMENTO: se está selecionado na saída e a cor que recebe.
    /// </summary>
    public class RegraDeElemento : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Elemento de corte.</summary>
        private string _elemento;
        public string Elemento
        {
            get => _elemento;
            set { _elemento = value; Avisar("Elemento"); }
        }

        /// <summary>True se este tipo de elemento será exportado.</summary>
        private bool _exportar;
        public bool Exportar
        {
            get => _exportar;
            set
            {
                _exportar = value;
                Avisar("Exportar");
                // CorFixaEditavel is computed, so both setters must raise its change for bindings
                // to refresh.
                Avisar(nameof(CorFixaEditavel));   // (re)habilita o input de cor
            }
        }
        /// <summary>
        /// ModoCor: 'Cor fixa' | 'Por diâmetro' | 'Cor original'.
        /// </summary>
        private string _modoCor = ModosDeCor.Fixa;
        public string ModoCor
        {
            get => _modoCor;
            set
            {
                _modoCor = value;
                Avisar("ModoCor");
                Avisar(nameof(CorFixaEditavel));   // editavel SO no modo fixo
            }
        }

        /// <summary>CorCmyk "C,M,Y,K" usada no modo fixo.</summary>
        private string _corCmyk = "0,0,0,100";
        public string CorCmyk
        {
            get => _corCmyk;
            set { _corCmyk = value; Avisar("CorCmyk"); }
        }

        /// <summary>
        /// So edita a cor quando exportado e em "Cor fixa". Nao serializado.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool CorFixaEditavel => Exportar && ModoCor == ModosDeCor.Fixa;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Avisar(string nome) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nome));
    }

    /// <summary>
    /// Mapeamento classe→cor: curvas da classe recebem a cor CMYK indicada.
    /// </summary>
    public class CorPorClasse : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Tipo de classe (Frente, Trás, Lateral D, Lateral E, Capuz).</summary>
        private string _classe;
        public string Classe
        {
            get => _classe;
            set { _classe = value; Avisar("Classe"); }
        }

        /// <summary>CorCmyk "C,M,Y,K" a aplicar para essas curvas.</summary>
        private string _corCmyk;
        public string CorCmyk
        {
            get => _corCmyk;
            set { _corCmyk = value; Avisar("CorCmyk"); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Avisar(string nome) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nome));
    }

    /// <summary>
    /// Mapeamento diâmetro→cor CMYK.
    /// </summary>
    public class CorPorDiametro : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>Diâmetro em mm (ex.: 3).</summary>
        private double _diametroMm;
        public double DiametroMm
        {
            get => _diametroMm;
            set { _diametroMm = value; Avisar("DiametroMm"); Avisar(nameof(DiametroTexto)); }
        }

        /// <summary>CMYK "C,M,Y,K" a aplicar para esse diâmetro.</summary>
        private string _corCmyk;
        public string CorCmyk
        {
            get => _corCmyk;
            set { _corCmyk = value; Avisar("CorCmyk"); }
        }

        /// <summary>
        /// Diâmetro formatado com " mm". Não serializado.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string DiametroTexto => DiametroMm.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " mm";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Avisar(string nome) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nome));
    }
}
