/*
 * Opens a connection from Solus.ini alone and lists the open titles of the customer given as the
 * first argument, or customer 1 if there is none. It then flags the first title and passes the
 * whole list to Baixar.
 */
using System;
using BaixaLancamentos;
using Draberix.Database;

// Exemplo: lista os títulos abertos do cliente (padrão 1) e baixa o primeiro.
class Program
{
    static void Main(string[] args)
    {
        DatabaseConnection db = new DatabaseConnection();
        BaixaTitulos baixa = new BaixaTitulos(db);
        // int.Parse throws on a non-numeric argument. A null result is treated as a read failure,
        // with the cause in db.LastError.
        var titulos = baixa.GetTitulosCli(args.Length > 0 ? int.Parse(args[0]) : 1);
        if (titulos == null) { Console.WriteLine("Falha ao ler os títulos: " + db.LastError); return; }
        foreach (Titulo t in titulos)
            Console.WriteLine("{0}  venc. {1:dd/MM/yyyy}  juros {2:0.00}  desconto {3:0.00}  a pagar {4:0.00}", t.Numero, t.Vencimento, t.Juros, t.Descontos, t.Valor);
        if (titulos.Count == 0) return;
        // Only the first title is flagged before the whole list is handed to Baixar.
        titulos[0].Baixar = true;
        Console.WriteLine(baixa.Baixar(titulos) ? "Título " + titulos[0].Numero + " baixado." : "Falha na baixa.");
    }
}
