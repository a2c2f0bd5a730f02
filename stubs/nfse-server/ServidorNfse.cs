// Stand-in: a small working replacement for the municipality's NFS-e web service (ABRASF 2.02 messages over
// SOAP 1.1), not part of the project. It keeps lots and invoices in memory, checks no signature or certificate.
// Uso: dotnet run --project stubs/nfse-server -- http://127.0.0.1:PORT/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace nfse_server
{
    public class ServidorNfse
    {
        private static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly string[] Retencoes = { "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll", "OutrasRetencoes" };

        private class Nota
        {
            public string Cnpj, InscricaoMunicipal, Protocolo, Numero, CodigoVerificacao;
            public XElement CpfCnpj, Inf;
            public DateTime DataEmissao;
            public decimal ValorLiquido;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();
        private readonly HashSet<string> lotes = new HashSet<string>();
        private int ultimoProtocolo;

        public static void Main(string[] args)
        {
            new ServidorNfse().Inicia(args[0]);
            Console.WriteLine("Serviço NFS-e (stand-in) atendendo em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    // <nfse:XRequest> no corpo SOAP; a mensagem ABRASF é o texto (CDATA) de nfseDadosMsg
                    XElement pedido = XElement.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd())
                        .Descendants().First(e => e.Name.LocalName.EndsWith("Request"));
                    string operacao = pedido.Name.LocalName.Substring(0, pedido.Name.LocalName.Length - "Request".Length);
                    XElement resposta = Responde(operacao, XElement.Parse(pedido.Element("nfseDadosMsg").Value));
                    string interno = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + resposta.ToString(SaveOptions.DisableFormatting);
                    string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><"
                        + operacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\">"
                        + interno.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                        + "</outputXML></" + operacao + "Response></soap:Body></soap:Envelope>";
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(soap));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        private XElement Responde(string operacao, XElement msg)
        {
            // O primeiro CpfCnpj da mensagem: do lote, do prestador ou da nota a cancelar
            string cnpj = (string)msg.Descendants(ns + "CpfCnpj").First();
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionaLote(msg.Element(ns + "LoteRps"), cnpj);
                case "ConsultarLoteRps":
                    List<Nota> lote = notas.Where(n => n.Cnpj == cnpj && n.Protocolo == (string)msg.Element(ns + "Protocolo")).ToList();
                    return lote.Count == 0
                        ? new XElement(ns + "ConsultarLoteRpsResposta", new XElement(ns + "Situacao", 1), Lista("E04", "Protocolo não encontrado para o prestador", "Confira o protocolo recebido no envio do lote"))
                        : new XElement(ns + "ConsultarLoteRpsResposta", new XElement(ns + "Situacao", 4), new XElement(ns + "ListaNfse", lote.Select(CompNfse)));
                case "ConsultarNfsePorRps":
                    Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && XNode.DeepEquals(n.Inf.Element(ns + "Rps").Element(ns + "IdentificacaoRps"), msg.Element(ns + "IdentificacaoRps")));
                    return new XElement(ns + "ConsultarNfseRpsResposta", nota != null ? CompNfse(nota) : Lista("E05", "RPS não encontrado", "Confira número, série e tipo do RPS"));
                case "ConsultarNfsePorFaixa":
                    long inicial = (long)msg.Element(ns + "Faixa").Element(ns + "NumeroNfseInicial");
                    long final = (long)msg.Element(ns + "Faixa").Element(ns + "NumeroNfseFinal");
                    List<Nota> faixa = notas.Where(n => n.Cnpj == cnpj && long.Parse(n.Numero) >= inicial && long.Parse(n.Numero) <= final).ToList();
                    return new XElement(ns + "ConsultarNfseFaixaResposta", faixa.Count > 0 ? new XElement(ns + "ListaNfse", faixa.Select(CompNfse)) : Lista("E06", "Nenhuma NFS-e encontrada na faixa", "Confira os números inicial e final"));
                case "CancelarNfse":
                    XElement pedido = msg.Element(ns + "Pedido");
                    string numero = (string)pedido.Element(ns + "InfPedidoCancelamento").Element(ns + "IdentificacaoNfse").Element(ns + "Numero");
                    Nota cancelar = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Numero == numero);
                    if (cancelar == null || cancelar.Cancelada)
                        return new XElement(ns + "CancelarNfseResposta", cancelar == null
                            ? Lista("E07", "NFS-e " + numero + " não encontrada", "Confira o número da nota")
                            : Lista("E08", "NFS-e " + numero + " já está cancelada", "Nenhuma ação é necessária"));
                    cancelar.Cancelada = true;
                    return new XElement(ns + "CancelarNfseResposta", new XElement(ns + "RetCancelamento", new XElement(ns + "NfseCancelamento", new XAttribute("versao", "2.02"),
                        new XElement(ns + "Confirmacao", pedido, new XElement(ns + "DataHora", Agora())))));
            }
            throw new ArgumentException("Operação desconhecida: " + operacao);
        }

        private XElement RecepcionaLote(XElement lote, string cnpj)
        {
            string numeroLote = (string)lote.Element(ns + "NumeroLote");
            List<XElement> rps = lote.Element(ns + "ListaRps").Elements(ns + "Rps").Select(r => r.Element(ns + "InfDeclaracaoPrestacaoServico")).ToList();
            List<XElement> erros = new List<XElement>();
            if (lotes.Contains(cnpj + "/" + numeroLote))
                erros.Add(Mensagem("E01", "Lote " + numeroLote + " já recebido para este prestador", "Envie o lote com outro número"));
            foreach (XElement inf in rps)
            {
                XElement servico = inf.Element(ns + "Servico");
                string numeroRps = (string)inf.Element(ns + "Rps").Element(ns + "IdentificacaoRps").Element(ns + "Numero");
                if (string.IsNullOrEmpty((string)servico.Element(ns + "Discriminacao")))
                    erros.Add(Mensagem("E02", "RPS " + numeroRps + " sem Discriminacao", "Informe a discriminação do serviço"));
                if (servico.Element(ns + "Valores")?.Element(ns + "ValorServicos") == null)
                    erros.Add(Mensagem("E03", "RPS " + numeroRps + " sem ValorServicos", "Informe o valor dos serviços"));
            }
            if (erros.Count > 0)
                return new XElement(ns + "EnviarLoteRpsResposta", new XElement(ns + "ListaMensagemRetorno", erros));

            lotes.Add(cnpj + "/" + numeroLote);
            string protocolo = (++ultimoProtocolo).ToString();
            foreach (XElement inf in rps)
            {
                XElement valores = inf.Element(ns + "Servico").Element(ns + "Valores");
                notas.Add(new Nota
                {
                    Cnpj = cnpj,
                    CpfCnpj = lote.Element(ns + "CpfCnpj"),
                    InscricaoMunicipal = (string)lote.Element(ns + "InscricaoMunicipal"),
                    Protocolo = protocolo,
                    // Ano e sequência de 11 dígitos, por prestador
                    Numero = DateTime.Now.Year + (notas.Count(n => n.Cnpj == cnpj) + 1).ToString("D11"),
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
                    DataEmissao = DateTime.Now,
                    ValorLiquido = (decimal)valores.Element(ns + "ValorServicos") - Retencoes.Sum(r => (decimal?)valores.Element(ns + r) ?? 0),
                    Inf = inf
                });
            }
            return new XElement(ns + "EnviarLoteRpsResposta", new XElement(ns + "NumeroLote", numeroLote), new XElement(ns + "DataRecebimento", Agora()), new XElement(ns + "Protocolo", protocolo));
        }

        private static XElement CompNfse(Nota n)
        {
            return new XElement(ns + "CompNfse", new XElement(ns + "Nfse", new XAttribute("versao", "2.02"),
                new XElement(ns + "InfNfse", new XAttribute("Id", "nfse" + n.Numero),
                    new XElement(ns + "Numero", n.Numero),
                    new XElement(ns + "CodigoVerificacao", n.CodigoVerificacao),
                    new XElement(ns + "DataEmissao", n.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss")),
                    new XElement(ns + "ValoresNfse", new XElement(ns + "ValorLiquidoNfse", n.ValorLiquido.ToString("0.00", CultureInfo.InvariantCulture))),
                    new XElement(ns + "PrestadorServico", new XElement(ns + "IdentificacaoPrestador", n.CpfCnpj, new XElement(ns + "InscricaoMunicipal", n.InscricaoMunicipal))),
                    // O órgão gerador é o município do serviço, em Minas Gerais
                    new XElement(ns + "OrgaoGerador", new XElement(ns + "CodigoMunicipio", (string)n.Inf.Element(ns + "Servico").Element(ns + "CodigoMunicipio")), new XElement(ns + "Uf", "MG")),
                    new XElement(ns + "DeclaracaoPrestacaoServico", n.Inf))));
        }

        private static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(ns + "MensagemRetorno", new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem), new XElement(ns + "Correcao", correcao));
        }

        private static XElement Lista(string codigo, string mensagem, string correcao)
        {
            return new XElement(ns + "ListaMensagemRetorno", Mensagem(codigo, mensagem, correcao));
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
