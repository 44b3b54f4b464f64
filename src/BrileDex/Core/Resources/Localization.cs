using BrileDex.iDSecure.Tools;
using System;
using System.Reflection;
using System.Resources;
using System.Text;

namespace BrileDex.Core.Resources
{
    public class Localization
    {
        /// <summary>
        ///  Tradução da string, buscando pela chave (key) sendo case-insensitive
        /// </summary>
        /// <param name="key">Chave da string na tradução</param>
        /// <returns>String traduzida no idioma configurado</returns>
        public static String Translate(String key)
        {
            return Translate(key, BrileDex.iDSecure.Tools.Config.Language);
        }

        /// <summary>
        ///  Tradução da string, buscando pela chave (key) sendo case-insensitive
        /// </summary>
        /// <param name="key">Chave da string na tradução</param>
        /// <param name="args">Parâmetros para serem aplicados na string</param>
        /// <returns>String traduzida no idioma configurado</returns>
        public static String TranslateArgs(String key, params object[] args)
        {
            // String.Format is outside the try, so a translation with more placeholders than args
            // throws FormatException to the caller.
            return String.Format(Translate(key, BrileDex.iDSecure.Tools.Config.Language), args);
        }

        /// <summary>
        ///  Tradução da string, buscando pela chave (key) sendo case-insensitive
        /// </summary>
        /// <param name="key">Chave da string na tradução</param>
        /// <param name="language">Idioma a ser buscada a tradução</param>
        /// <param name="args">Parâmetros para serem aplicados na string</param>
        /// <returns>String traduzida no idioma solicitado</returns>
        public static String TranslateLangArgs(String key, String language, params object[] args)
        {
            return String.Format(Translate(key, language), args);
        }

        /// <summary>
        ///  Tradução da string, buscando pela chave (key) sendo case-insensitive
        /// </summary>
        /// <param name="key">Chave da string na tradução</param>
        /// <param name="language">Idioma da string</param>
        /// <returns>String traduzida ou ?chave? se ocorrer erro na busca</returns>
        public static String Translate(String key, String language)
        {
            // Underscore forms and the spa_SPA alias are mapped to culture names CultureInfo
            // accepts; a null language falls back to pt-BR.
            if (language == "en_US")
                language = "en-US";
            if (language == "es_ES" || language == "spa_SPA")
                language = "es-ES";
            if (language == "pt_BR" || language == null)
                language = "pt-BR";

            try
            {
                // The base name must match the embedded server resources of this assembly; a new
                // ResourceManager is built on every call.
                ResourceManager resourceManager = new ResourceManager("BrileDex.Core.Resources.server", Assembly.GetExecutingAssembly());

                // The key is lowercased before lookup, so resource entries must be stored in
                // lowercase for the lookup to be case-insensitive.
                String translated = resourceManager.GetString(key.ToLower(), System.Globalization.CultureInfo.GetCultureInfo(language));
                // A missing key gives null. An unknown culture or a null key throws and is caught
                // below. Both paths log and return the key in question marks, e.g. ?save? for
                // save.
                if (translated != null)
                    return translated;
                Logger.AddLog("Falta tradução: " + key);
                return "?" + key + "?";
            }
            catch (Exception)
            {
                Logger.AddLog("Falta tradução: " + key);
                return "?" + key + "?";
            }

        }
    }
}
