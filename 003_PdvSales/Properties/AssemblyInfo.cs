using System.Reflection;

[assembly: AssemblyTitle("STV - Solus Transações de Vendas")]
[assembly: AssemblyProduct("Solus")]
[assembly: AssemblyCopyright("Copyright © Draberix {0}")]
[assembly: AssemblyVersion("1.0.0.0")]
