// Stand-in for the maker's own framework (Zenlenex_Framework), which no registry serves: only what BlobAzure uses.
namespace Zenlenex_Framework.Util
{
    public class Propriedades
    {
        //Propriedades
        public string RetTexto { get; set; }
        public int RetNumero { get; set; }
    }
}
