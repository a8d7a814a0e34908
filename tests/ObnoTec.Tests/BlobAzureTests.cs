/*
 * Integration tests that run BlobAzure against the local storage emulator. xUnit builds a new
 * instance for each test, so every test gets its own BlobAzure and a unique container name and
 * shares no blobs with the others. The tests check both the returned values and the
 * RetNumero/RetTexto pair. They also read uploaded blobs directly through the storage SDK to see
 * what was really stored.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ObnoTec.Tests
{
    //Testes contra o Azurite em 127.0.0.1:10000, cada um num container próprio.
    public class BlobAzureTests
    {
        private const string StringConexao = "UseDevelopmentStorage=true";

        private readonly BlobAzure blobAzure = new BlobAzure(StringConexao);
        /// <summary>
        /// "t" plus 32 lowercase hex digits gives 33 characters, which is a valid container name.
        /// </summary>
        private readonly string nomeContainer = "t" + Guid.NewGuid().ToString("N");

        private Task<string> EnviarTexto(string xNomeArquivo, string xTexto)
        {
            // Text is ASCII UTF-8, so the stored byte sizes equal the string lengths checked
            // below.
            return blobAzure.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(Encoding.UTF8.GetBytes(xTexto)), xNomeArquivo, nomeContainer);
        }

        //Conectar
        [Fact]
        public void Conectar()
        {
            // The constructor alone sets the status: 0 plus the success message.
            Assert.Equal(0, blobAzure.RetNumero);
            Assert.Equal("A conexão foi realizada com sucesso.", blobAzure.RetTexto);
        }

        [Fact]
        public async Task ConexaoInvalidaRecusaTodasAsChamadas()
        {
            // An unparseable string does not throw; the constructor reports code 1.
            var desconectado = new BlobAzure("isto não é uma string de conexão");
            Assert.Equal(1, desconectado.RetNumero);
            Assert.StartsWith("Erro ao conectar ao Microsoft Azure", desconectado.RetTexto);

            var chamadas = new Func<Task>[]
            {
                () => desconectado.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(), "a.txt", nomeContainer),
                () => desconectado.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(), "a.txt", "text/plain", nomeContainer),
                () => desconectado.PesquisarBlobsContainerAsync(nomeContainer, "docs"),
                () => desconectado.BaixarBlobAsync(new Uri("http://127.0.0.1:10000/devstoreaccount1/x/a.txt")),
                () => desconectado.DeletarBlobAsync("a.txt", nomeContainer),
                () => desconectado.DeletarDiretorioAsync("docs", nomeContainer)
            };
            foreach (var chamada in chamadas)
            {
                // Resetting the status before each call proves that the call itself wrote "not
                // connected" rather than leaving the constructor's status in place.
                desconectado.RetTexto = null;
                desconectado.RetNumero = 0;
                await chamada();
                Assert.Equal("O serviço não está conectado.", desconectado.RetTexto);
                Assert.Equal(1, desconectado.RetNumero);
            }
        }

        //Enviar arquivo
        [Fact]
        public async Task EnviarArquivo()
        {
            // "Serviço" is seven characters, so Substring(7) leaves only the GUID. The expected
            // address shows the name lowercased with 'ç' turned into 'c', and the "docs/" path
            // kept inside the blob name.
            var container = "Serviço" + Guid.NewGuid().ToString("N");
            var endereco = await blobAzure.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(Encoding.UTF8.GetBytes("ola")), "docs/nota.txt", container);

            Assert.Equal(0, blobAzure.RetNumero);
            Assert.Equal("O arquivo foi enviado com sucesso.", blobAzure.RetTexto);
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/servico" + container.Substring(7) + "/docs/nota.txt", endereco);

            //O container é privado: sem credenciais o blob não é lido.
            await Assert.ThrowsAsync<StorageException>(() => new CloudBlockBlob(new Uri(endereco)).FetchAttributesAsync());
            // With the emulator credentials the read works, and the three-argument overload stored
            // text/plain for a .txt name.
            var blob = new CloudBlockBlob(new Uri(endereco), CloudStorageAccount.DevelopmentStorageAccount.Credentials);
            await blob.FetchAttributesAsync();
            Assert.Equal("text/plain", blob.Properties.ContentType);
        }

        [Fact]
        public async Task EnviarArquivoComContentType()
        {
            // The four-argument overload takes the content type before the container name.
            var endereco = await blobAzure.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(new byte[] { 1, 2 }), "dados", "application/x-teste", nomeContainer);

            Assert.Equal(0, blobAzure.RetNumero);
            var blob = new CloudBlockBlob(new Uri(endereco), CloudStorageAccount.DevelopmentStorageAccount.Credentials);
            await blob.FetchAttributesAsync();
            Assert.Equal("application/x-teste", blob.Properties.ContentType);
            // The length is 2 because two bytes were sent.
            Assert.Equal(2, blob.Properties.Length);
        }

        [Fact]
        public async Task EnviarParaContainerInvalidoDevolveVazio()
        {
            // "x" is shorter than the three-character minimum for container names, so the upload
            // fails. It returns an empty string and the connection-error wording with details
            // appended.
            Assert.Equal(string.Empty, await blobAzure.EnviarArquivoParaArmazenamentoAsync(new MemoryStream(), "a.txt", "x"));
            Assert.Equal(1, blobAzure.RetNumero);
            Assert.StartsWith("Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: ", blobAzure.RetTexto);
        }

        //Pesquisar blobs
        [Fact]
        public async Task PesquisarBlobsContainer()
        {
            // Two blobs sit under docs/a, one of them a level deeper, and one sits outside it.
            // This shows that the prefix search reaches nested blobs and leaves the others out.
            var endereco = await EnviarTexto("docs/a/nota.txt", "ola mundo");
            await EnviarTexto("docs/a/b/outro.txt", "abc");
            await EnviarTexto("fora.txt", "x");

            var blobs = (await blobAzure.PesquisarBlobsContainerAsync(nomeContainer, "docs/a")).OrderBy(b => b.Nome).ToList();

            // Nome is the last path segment, Caminho the virtual folder, and Diretorio that
            // folder's last segment.
            Assert.Equal(new[] { "nota.txt", "outro.txt" }, blobs.Select(b => b.Nome));
            var nota = blobs[0];
            Assert.Equal("docs/a", nota.Caminho);
            Assert.Equal("a", nota.Diretorio);
            Assert.Equal(endereco, nota.Endereco);
            // "ola mundo" is 9 bytes.
            Assert.Equal(9, nota.Tamanho);
            // UltimaDataModificacao is compared to UTC with a loose five-minute window.
            Assert.True(Math.Abs((DateTime.UtcNow - nota.UltimaDataModificacao).TotalMinutes) < 5);
            Assert.Equal("docs/a/b", blobs[1].Caminho);
            Assert.Equal("b", blobs[1].Diretorio);
        }

        [Fact]
        public async Task PesquisarContainerInexistenteDevolveListaVazia()
        {
            // Nothing was uploaded, so the container does not exist: the result is an empty list
            // with status 1.
            Assert.Empty(await blobAzure.PesquisarBlobsContainerAsync(nomeContainer, "docs"));
            Assert.Equal(1, blobAzure.RetNumero);
            Assert.StartsWith("Erro ao pesquisar os blobs no diretório informado.", blobAzure.RetTexto);
        }

        //Baixar blob
        [Fact]
        public async Task BaixarBlob()
        {
            var endereco = await EnviarTexto("docs/a/nota.txt", "ola mundo");

            var stream = await blobAzure.BaixarBlobAsync(new Uri(endereco));

            Assert.Equal(0, blobAzure.RetNumero);
            Assert.Equal("ola mundo", new StreamReader(stream).ReadToEnd());
        }

        [Fact]
        public async Task BaixarBlobInexistenteDevolveNull()
        {
            // Uploading first makes sure the container exists, so the failure comes from the
            // missing blob alone.
            await EnviarTexto("a.txt", "a");

            Assert.Null(await blobAzure.BaixarBlobAsync(new Uri("http://127.0.0.1:10000/devstoreaccount1/" + nomeContainer + "/nao-existe.txt")));
            Assert.Equal(1, blobAzure.RetNumero);
            Assert.StartsWith("Erro ao baixar o blob.", blobAzure.RetTexto);
        }

        //Deletar blob
        [Fact]
        public async Task DeletarBlob()
        {
            await EnviarTexto("docs/nota.txt", "ola");

            Assert.True(await blobAzure.DeletarBlobAsync("docs/nota.txt", nomeContainer));
            Assert.Equal(0, blobAzure.RetNumero);
            Assert.Equal("O blob foi deletado com sucesso.", blobAzure.RetTexto);

            // Deleting the same name a second time finds nothing and returns false with status 1.
            Assert.False(await blobAzure.DeletarBlobAsync("docs/nota.txt", nomeContainer));
            Assert.Equal(1, blobAzure.RetNumero);
            Assert.Equal("Erro ao deletar o blob.", blobAzure.RetTexto);
        }

        //Deletar diretório
        [Fact]
        public async Task DeletarDiretorio()
        {
            await EnviarTexto("docs/a/nota.txt", "ola");
            await EnviarTexto("docs/a/b/outro.txt", "abc");
            await EnviarTexto("docs/fica.txt", "x");

            Assert.True(await blobAzure.DeletarDiretorioAsync("docs/a", nomeContainer));
            Assert.Equal(0, blobAzure.RetNumero);

            var restantes = await blobAzure.PesquisarBlobsContainerAsync(nomeContainer, "docs");
            Assert.Equal(new[] { "fica.txt" }, restantes.Select(b => b.Nome));
        }

        //Filtrar e somar uma listagem
        [Fact]
        public async Task FiltrarESomarListagem()
        {
            await EnviarTexto("docs/a/nota.txt", "ola mundo");
            await EnviarTexto("docs/a/b/outro.txt", "abc");
            await EnviarTexto("docs/a/c/mais.txt", "12345");
            await EnviarTexto("docs/z.txt", "zz");
            var blobs = await blobAzure.PesquisarBlobsContainerAsync(nomeContainer, "docs");

            // The filter needs both the folder name and the path to match, so "b" with "docs/b"
            // finds nothing.
            Assert.Equal(new[] { "outro.txt" }, blobs.FiltrarPorDiretorio("b", "docs/a/b").Select(b => b.Nome));
            Assert.Empty(blobs.FiltrarPorDiretorio("b", "docs/b"));
            // The expected 12 is nota.txt (9) plus outro.txt (3) from the listed docs/a/b. The
            // unlisted docs/a/c/mais.txt (5) is not counted.
            Assert.Equal(12, blobs.CalcularTamanhoDiretorio("docs/a", new List<string> { "docs/a/b" }));
            // 9 + 3 + 5 + 2 = 19, the four blobs under docs.
            Assert.Equal(19, blobs.CalcularTamanhoTotal());
        }
    }
}
