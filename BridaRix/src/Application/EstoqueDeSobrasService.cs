using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// O arquivo do estoque de sobras — JSON na pasta do sistema da Produção.
    /// </summary>
    public class EstoqueDeSobrasService
    {
        public const string NomeDoArquivo = "estoque-de-sobras.json";

        private readonly PastasDaProducao _producao;

        public EstoqueDeSobrasService(PastasDaProducao producao)
        {
            // Null is reported as an inaccessible folder (InvalidOperationException) instead of
            // ArgumentNullException.
            _producao = producao ?? throw new InvalidOperationException("A pasta da Produção não está acessível.");
        }

        public string Caminho { get { return Path.Combine(_producao.DoSistema, NomeDoArquivo); } }

        public EstoqueDeSobras Ler()
        {
            string caminho = Caminho;
            if (!File.Exists(caminho)) return new EstoqueDeSobras();

            // Erro de E/S na leitura: tenta de novo até dez vezes, com 200 ms entre as tentativas.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read go ahead while another process has the
                    // file open, but it still fails while Alterar holds it with FileShare.None.
                    using (var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return Desserializar(reader.ReadToEnd());
                }
                catch (IOException) when (tentativa < 10) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Lê, altera e grava segurando o arquivo inteiro. Erro de E/S ao abrir = tenta de
        /// novo (até 40 vezes, com 250 ms entre as tentativas); se a alteração lançar,
        /// nada é gravado.
        /// </summary>
        public T Alterar<T>(Func<EstoqueDeSobras, T> alteracao)
        {
            string caminho = Caminho;
            for (int tentativa = 0; ; tentativa++)
            {
                FileStream stream;
                // FileShare.None gives exclusive access from read through write, so two machines
                // cannot lose each other's changes. After 40 retries, about 10 s, the IOException
                // propagates.
                try { stream = new FileStream(caminho, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tentativa < 40) { Thread.Sleep(250); continue; }

                using (stream)
                {
                    string texto;
                    // leaveOpen is true so that disposing the reader does not close the stream
                    // still needed for writing.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                        texto = reader.ReadToEnd();
                    var estoque = Desserializar(texto);

                    // The file is still open and unchanged; if this throws, the using block closes
                    // it without writing anything.
                    T resultado = alteracao(estoque); // erro do usuário: nada foi gravado

                    byte[] bytes = new UTF8Encoding(false).GetBytes(Serializador().Serialize(estoque));
                    stream.Position = 0;
                    // Truncating prevents leftover bytes when the new JSON is shorter than the old
                    // one.
                    stream.SetLength(0);
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the data to disk before the lock is released.
                    stream.Flush(true);
                    return resultado;
                }
            }
        }

        public void Alterar(Action<EstoqueDeSobras> alteracao)
        {
            Alterar<object>(e => { alteracao(e); return null; });
        }

        private static JavaScriptSerializer Serializador()
        {
            // Sem MaxJsonLength o serializer recusa conteúdo maior que o limite padrão.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static EstoqueDeSobras Desserializar(string json)
        {
            // An empty file, such as one just created by OpenOrCreate, counts as an empty stock.
            if (string.IsNullOrWhiteSpace(json)) return new EstoqueDeSobras();
            var estoque = Serializador().Deserialize<EstoqueDeSobras>(json) ?? new EstoqueDeSobras();
            // The lists are never null after this, so callers can add to them without checking.
            if (estoque.Sobras == null) estoque.Sobras = new List<SobraDePeca>();
            if (estoque.Usos == null) estoque.Usos = new List<SobraUsada>();
            if (estoque.Movimentos == null) estoque.Movimentos = new List<MovimentoDeSobra>();
            return estoque;
        }
    }
}
