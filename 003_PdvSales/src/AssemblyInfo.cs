using System;
using System.Reflection;

public class AssemblyInfo
{
    private Type myType;

    public AssemblyInfo()
    {
        // pega o type do form principal
        myType = typeof(PdvSales.frmPrincipal);
    }

    public string Product
    {
        get
        {
            Type attType = typeof(AssemblyProductAttribute);

            object[] attributes = myType.Assembly.GetCustomAttributes(attType, false);
            AssemblyProductAttribute prod = (AssemblyProductAttribute)attributes[0];
            return prod.Product;
        }
    }
    
    public string Title
    {
        get
        {
            Type attType = typeof(AssemblyTitleAttribute);

            object[] attributes = myType.Assembly.GetCustomAttributes(attType, false);
            AssemblyTitleAttribute prod = (AssemblyTitleAttribute)attributes[0];
            return prod.Title;
        }
    }

    public string Version
    {
        get
        {
            string assVersion = myType.Assembly.GetName().Version.ToString();

            //pega as tres primeiras partes da versao do assembly (reflection)
            string finalVersion = "";
            int cont = 0;

            foreach (char c in assVersion)
            {
                if (c == '.')
                {
                    cont++;
                }

                if (cont < 3)
                {
                    finalVersion += c.ToString();
                }
                else
                {
                    break;
                }
            }

            return finalVersion;
        }
    }

    public string Copyright
    {
        get
        {
            Type attType = typeof(AssemblyCopyrightAttribute);

            object[] attributes = myType.Assembly.GetCustomAttributes(attType, false);
            AssemblyCopyrightAttribute prod = (AssemblyCopyrightAttribute)attributes[0];
            return String.Format(prod.Copyright, DateTime.Now.Year);
        }
    }
}
