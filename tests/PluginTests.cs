/*
 * Drives the plugin through IPluginSolucao the way a host does, against a local ServidorNfse bound
 * to a free loopback port. xUnit builds a new instance per test, so each test starts its own
 * server in the constructor and stops it in Dispose. Most tests first send the sample lot with
 * EnviaLote so that the later consult and cancel calls find notes. Helpers read request envelopes
 * from the example folder, parse replies in the ABRASF namespace and read child values. Some tests
 * also call the converter methods directly on provider replies built by Prestadora.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfse_server;
using nfsecomum;
using nfsetipos;
using Xunit;

// Cada teste chama o plugin como o hospedeiro, pelo IPluginSolucao, contra o serviço stand-in num porto livre
public class PluginTests : IDisposable
{
    /// <summary>
    /// Every reply element is looked up in this namespace; a bare local name would match nothing.
    /// </summary>
    private static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
    /// <summary>
    /// Typed as the interface so the calls go through the same contract the host uses.
    /// </summary>
    private readonly IPluginSolucao plugin = new plugins.plugin_webiss2_gotardo();
    private readonly ServidorNfse servidor = new ServidorNfse();
    private readonly string url;

    public PluginTests()
    {
        // Port 0 makes the OS choose a free port; the listener is stopped at once so the server
        // can bind that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor.Inicia("http://127.0.0.1:" + porta + "/");
        // Plugin calls go to this path on the same port the server was started on.
        url = "http://127.0.0.1:" + porta + "/ws/nfse.asmx";
    }

    public void Dispose()
    {
        // Stopping the server releases its port before the next test's instance starts another
        // one.
        servidor.Para();
    }

    // Os envelopes de exemplo em example/
    private static T Le<T>(string arquivo)
    {
        // The path is relative to the working directory, so the example folder must sit beside the
        // test binaries.
        using (FileStream f = File.OpenRead(Path.Combine("example", arquivo)))
            return (T)new XmlSerializer(typeof(T)).Deserialize(f);
    }

    // Uma resposta da prestadora, já sem o envelope SOAP
    private static T Prestadora<T>(string xml)
    {
        // Wraps the fragment in a root named after the type and in the ABRASF namespace so
        // XmlSerializer reads it as T; with ConsultarLoteRpsResposta, "<Situacao>4</Situacao>..."
        // becomes that element's content.
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader("<" + typeof(T).Name + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + xml + "</" + typeof(T).Name + ">"));
    }

    private static string NumeroPrefeitura(int sequencia)
    {
        // Current year followed by the sequence padded to 11 digits: sequence 2 gives the year
        // then "00000000002".
        return DateTime.Now.Year + sequencia.ToString("D11");
    }

    private string EnviaLote()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("envio-lote.xml"), url, null, 1, 0, ref resposta);
        return resposta;
    }

    private string ConsultaRps()
    {
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consulta-rps.xml"), url, null, ref resposta);
        return resposta;
    }

    private static XElement[] Notas(string resposta)
    {
        // Descendants finds InfNfse at any depth, so the same helper serves list replies and
        // single-note replies.
        return XDocument.Parse(resposta).Descendants(ns + "InfNfse").ToArray();
    }

    private static string Valor(XElement e, string nome)
    {
        // The string cast yields null when the element is absent instead of throwing.
        return (string)e.Element(ns + nome);
    }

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

    [Fact]
    public void EnviaLoteDeDoisRpsERecebeAsDuasNotas()
    {
        string resposta = EnviaLote();
        Assert.Equal("4", (string)XDocument.Parse(resposta).Root.Element(ns + "Situacao"));
        // Both RPS of the sample lot come back as notes 1 and 2, in that order.
        Assert.Equal(new[] { "1", "2" }, Notas(resposta).Select(n => Valor(n, "Numero")));
    }

    [Fact]
    public void ConsultaLoteEnviado()
    {
        EnviaLote();
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("consulta-lote.xml"), url, null, ref resposta);
        // The lot consult returns the RPS numbers 101 and 102 from the lot sent just before.
        Assert.Equal(new[] { "101", "102" }, XDocument.Parse(resposta).Descendants(ns + "IdentificacaoRps").Select(i => Valor(i, "Numero")));

        // A conversão da resposta da prestadora: todas as notas da lista, e a lista de mensagens
        plugins.plugin_webiss2_gotardo conversor = new plugins.plugin_webiss2_gotardo();
        string comp = "<CompNfse><Nfse><InfNfse><Numero>1</Numero><PrestadorServico><IdentificacaoPrestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj></IdentificacaoPrestador></PrestadorServico>"
            + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Servico/></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        string lista = "<Situacao>4</Situacao><ListaNfse>" + comp + comp + "</ListaNfse>";
        string erro = "<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E04</Codigo></MensagemRetorno></ListaMensagemRetorno>";
        // Two copies of the same CompNfse must give two entries, so no note of the list is
        // dropped.
        Assert.Equal(2, ((ConsultarLoteRpsRespostaListaNfse)conversor.ConverteConsultarLoteRpsResposta(Prestadora<nfse_webiss2_gotardo.ConsultarLoteRpsResposta>(lista), lista).Item).CompNfse.Length);
        // For a failed lot, Item is the message list; the raw text passed alongside is wrapped in
        // an <r> root.
        Assert.Equal("E04", ((ListaMensagemRetorno)conversor.ConverteConsultarLoteRpsResposta(Prestadora<nfse_webiss2_gotardo.ConsultarLoteRpsResposta>(erro), "<r>" + erro + "</r>").Item).MensagemRetorno[0].Codigo);
    }

    [Fact]
    public void ConsultaNotaDoRps()
    {
        EnviaLote();
        // Single fails unless exactly one note answers the RPS consult.
        XElement nota = Notas(ConsultaRps()).Single();
        Assert.Equal("102", nota.Descendants(ns + "IdentificacaoRps").Select(i => Valor(i, "Numero")).Single());
    }

    [Fact]
    public void ConsultaFaixaComAsDuasNotasEValorLiquidoMenosRetencao()
    {
        EnviaLote();
        string resposta = "";
        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consulta-faixa.xml"), url, null, ref resposta);
        XElement[] notas = Notas(resposta);
        Assert.Equal(new[] { "1", "2" }, notas.Select(n => Valor(n, "Numero")));
        // 1000.00 com ValorPis 10.00; 500.00 sem retenção
        Assert.Equal(new[] { "990.00", "500.00" }, notas.Select(n => Valor(n.Element(ns + "ValoresNfse"), "ValorLiquidoNfse")));
    }

    [Fact]
    public void CancelaNota()
    {
        EnviaLote();
        BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
        // The request names the note by its long municipal number, and the reply must identify it
        // as note 1.
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = NumeroPrefeitura(1);
        string resposta = "";
        plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
        XElement pedido = XDocument.Parse(resposta).Root.Element(ns + "RetCancelamento").Descendants(ns + "IdentificacaoNfse").Single();
        Assert.Equal("1", Valor(pedido, "Numero"));

        // A conversão de um RetCancelamento da prestadora
        nfse_webiss2_gotardo.CancelarNfseResposta ret = Prestadora<nfse_webiss2_gotardo.CancelarNfseResposta>("<RetCancelamento><NfseCancelamento><Confirmacao><DataHora>2026-12-14T10:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>");
        // The Confirmacao DataHora of the provider reply must come through unchanged in the
        // converted RetCancelamento.
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), ((RetCancelamento)new plugins.plugin_webiss2_gotardo().ConverteCancelarNfseResposta(ret).Item).NfseCancelamento[0].Confirmacao.DataHora);
    }

    [Fact]
    public void LoteRecusadoDevolveAsMensagensDoServico()
    {
        EnviaLote();
        // O mesmo NumeroLote de novo: o protocolo do primeiro envio não é consultado outra vez
        XElement raiz = XDocument.Parse(EnviaLote()).Root;
        // A refused lot still answers with an EnviarLoteRpsResposta root, carrying a single E01
        // code.
        Assert.Equal("EnviarLoteRpsResposta", raiz.Name.LocalName);
        Assert.Equal("E01", (string)raiz.Descendants(ns + "Codigo").Single());
    }

    [Fact]
    public void ProtocoloRpsFaixaENumeroDesconhecidosDevolvemListaMensagemRetorno()
    {
        // No lot is sent here, so every consult and the cancel hit an empty server; ConsultaRps
        // runs first, in declaration order.
        string lote = "", rps = ConsultaRps(), faixa = "", cancelamento = "";
        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("consulta-lote.xml"), url, null, ref lote);
        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consulta-faixa.xml"), url, null, ref faixa);
        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref cancelamento);
        // The codes are checked in call order: lot, RPS, range, cancel.
        Assert.Equal(new[] { "E04", "E05", "E06", "E07" }, new[] { lote, rps, faixa, cancelamento }
            .Select(r => (string)XDocument.Parse(r).Root.Element(ns + "ListaMensagemRetorno").Descendants(ns + "Codigo").Single()));
    }

    [Fact]
    public void ParametroDoCnpjMantemONumeroDaPrefeituraESuaFaltaOReescreve()
    {
        EnviaLote();
        // Listing this CNPJ in the parameter file makes the plugin keep the municipal number of
        // the note.
        File.WriteAllText(Funcoes.FunGenericas.ARQUIVO_PARAM_NUMERO_NOTA, "11222333000181\n");
        try
        {
            Assert.Equal(NumeroPrefeitura(2), Valor(Notas(ConsultaRps()).Single(), "Numero"));
        }
        finally
        {
            // Deleted in finally so the file never leaks into other tests, even when the assertion
            // fails.
            File.Delete(Funcoes.FunGenericas.ARQUIVO_PARAM_NUMERO_NOTA);
        }
        // Without the file, the same note's number is rewritten to the short form "2".
        Assert.Equal("2", Valor(Notas(ConsultaRps()).Single(), "Numero"));
    }
}
