using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Arquivo CSV enviado pela interface (conteúdo completo do arquivo em texto)
    /// </summary>
    public class CSV
    {
        public string content;

        /// <summary>
        /// Linhas do arquivo indexadas pelo nome da coluna do cabeçalho (primeira linha), separador ';' ou ','
        /// </summary>
        public List<Dictionary<string, string>> Rows()
        {
            var lines = new List<List<string>>();
            string text = content ?? "";
            int firstLine = text.IndexOf('\n');
            string header = firstLine < 0 ? text : text.Substring(0, firstLine);
            // The separator is guessed from the header line alone. A tie, including a header with
            // neither character, picks ';'. For example, "id;name,x" has one of each, so it splits
            // on ';'.
            char sep = header.Count(c => c == ';') >= header.Count(c => c == ',') ? ';' : ',';

            var line = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote yields one literal quote and skips its
                    // partner. Separators and newlines inside quotes stay part of the field.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == sep) { line.Add(field.ToString().Trim()); field.Clear(); }
                else if (c == '\n')
                {
                    line.Add(field.ToString().Trim()); field.Clear();
                    // Lines whose fields are all empty after trimming are dropped, so the first
                    // non-blank line becomes the header.
                    if (line.Any(x => x.Length > 0)) lines.Add(line);
                    line = new List<string>();
                }
                else if (c != '\r') field.Append(c);
            }
            // Flushes the last line, which may have no trailing newline.
            line.Add(field.ToString().Trim());
            if (line.Any(x => x.Length > 0)) lines.Add(line);

            var rows = new List<Dictionary<string, string>>();
            for (int n = 1; n < lines.Count; n++)
            {
                // Header lookup ignores case, and a repeated header name keeps the later column's
                // value.
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Cells past the header width are ignored, and missing trailing cells leave their
                // keys absent.
                for (int col = 0; col < lines[0].Count && col < lines[n].Count; col++)
                    row[lines[0][col]] = lines[n][col];
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Monta uma linha do CSV separada por ';'
        /// </summary>
        public static string Line(IEnumerable<object> values)
        {
            return string.Join(";", values.Select(v =>
            {
                string s = v == null ? "" : v.ToString();
                // Fields holding ';', quotes or line breaks are quoted with inner quotes doubled,
                // which is the form Rows reads back. Null becomes an empty field.
                return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            })) + "\r\n";
        }
    }

    /// <summary>
    /// Resultado comum das importações de arquivos
    /// </summary>
    public class GeneralImportResponse
    {
        public int nLines;
        public int nImported;
        public int nErrors;
        public List<string> errors = new List<string>();
    }

    /// <summary>
    /// Campo personalizado com o valor gravado para um registro
    /// </summary>
    public class CustomFields
    {
        public long idConfigField;
        public string label;
        public string type;
        public string value;
    }

    /// <summary>
    /// Alteração do saldo de créditos de um usuário em um tipo de crédito
    /// </summary>
    public class CreditChange
    {
        public long idUser;
        public long idCreditType;
        public int newBalance;
        public int addBalance;
    }
}
