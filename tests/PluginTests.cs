using nfsecomum;
using Xunit;

public class PluginTests
{
    private readonly IPluginSolucao plugin = new plugins.plugin_webiss2_gotardo();

    [Fact]
    public void HostLeVersaoEEnderecos()
    {
        string versao = "", producao = "", homologacao = "";
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);
        Assert.Equal("2", versao);
        Assert.Equal("https://saogotardomg.webiss.com.br/ws/nfse.asmx", producao);
        Assert.Equal("https://homologacao.webiss.com.br/ws/nfse.asmx", homologacao);
    }
}
