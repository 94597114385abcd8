/*
 * Offers two helpers: a check for another process running under the current process name, and
 * check-digit validation of CPF (11 digits) and CNPJ (14 digits). Both validations go through
 * Valida, which calls Digito twice.
 */
using System;
using System.Diagnostics;

namespace Draberix.Functions
{
    public static class Utils
    {
        public static bool RunningInstance()
        {
            Process atual = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(atual.ProcessName))
                if (p.Id != atual.Id) return true;
            return false;
        }

        public static bool ValidCPF(string cpf)
        {
            return Valida(cpf, 11, 11);
        }

        public static bool ValidCNPJ(string cnpj)
        {
            return Valida(cnpj, 14, 9);
        }

        static bool Valida(string doc, int tamanho, int pesoMaximo)
        {
            string n = (doc ?? "").ToNumericString();
            // The length test runs first, which keeps n[0] from being read on empty text. A number
            // made of one repeated digit, such as all 1s, is rejected even though its check digits
            // would work out.
            if (n.Length != tamanho || n == new string(n[0], tamanho)) return false;
            string b = n.Substring(0, tamanho - 2);
            b += Digito(b, pesoMaximo);
            // The second digit is computed over the base plus the first digit just appended, and
            // the result must equal the whole input.
            b += Digito(b, pesoMaximo);
            return b == n;
        }

        /// <summary>
        /// Weights start at 2 on the rightmost digit and climb, wrapping back to 2 after
        /// pesoMaximo. For example, 111444777 gives a sum of 162, and 162 mod 11 is 8, so the digit
        /// is 11 - 8 = 3. A remainder of 0 or 1 gives 0.
        /// </summary>
        static int Digito(string n, int pesoMaximo)
        {
            int soma = 0, peso = 2;
            for (int i = n.Length - 1; i >= 0; i--)
            {
                soma += (n[i] - '0') * peso;
                peso = peso == pesoMaximo ? 2 : peso + 1;
            }
            int r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }
    }
}
