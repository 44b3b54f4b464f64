/*
 * Turns one user record into the text and photo printed on a card. PrintCard calls GetContent with
 * each field's numeric code, which is cast to PrinterFieldNameValues and mapped to a user
 * property, a group name or a translated label. The foto and userIdType getters allow a null user
 * and return null and -1, but GetContent reads the user directly.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using System;
using System.Linq;

namespace BrileDex.Core.Printer.Card
{
    public class CardContent
    {
        private Users user;

        public System.Drawing.Bitmap foto
        {
            get
            {
                if (user == null)
                    return null;
                return user.FotoImage;
            }
        }

        public int userIdType
        {
            get
            {
                if (user == null)
                    return -1;
                return user.idType;
            }
        }

        /// <summary>
        /// Returns the name of the first group in the user's list whose idType matches. It returns
        /// an empty string when the list is null or no group matches.
        /// </summary>
        private string GetGroupName(int idType)
        {
            if (user.groupsList == null)
                return string.Empty;
            var groups = user.groupsList.Where(g => g.idType == idType);

            if (groups.Count() > 0)
                return groups.First().name;
            return string.Empty;
        }

        public string[] fields;

        internal string GetContent(int info)
        {
            var type = (PrinterFieldNameValues)info;

            switch (type)
            {
                // Department and company are both group names, told apart only by group idType 0
                // and 2.
                case PrinterFieldNameValues.Departamento:
                    return GetGroupName(0);
                case PrinterFieldNameValues.Empresa:
                    return GetGroupName(2);
                case PrinterFieldNameValues.Matricula:
                    return user.registration;
                case PrinterFieldNameValues.Nome:
                    if (string.IsNullOrEmpty(user.name))
                        return string.Empty;
                    // Only the first space-separated word is printed, so "Ana Maria Silva" gives
                    // "Ana".
                    return user.name.Split(' ')[0];
                case PrinterFieldNameValues.CPF:
                    return user.cpf;
                case PrinterFieldNameValues.NomeCompleto:
                    return user.name;
                case PrinterFieldNameValues.RG:
                    return user.rg;
                case PrinterFieldNameValues.Visitor:
                    // Does not depend on the user; the text comes from the resource lookup in
                    // Localization.
                    return Localization.Translate("Visitor");
                // Codes with no case here print as empty text.
                default:
                    return string.Empty;
            }
        }

        public CardContent(Users user)
        {
            this.user = user;
        }
    }
}
