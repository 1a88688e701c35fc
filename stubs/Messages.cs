// Stand-in for the bus-data library's message resource handler: import messages and their texts from *.msgres files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace dSPACE.Common.MessageResourceHandler
{
    public enum EMessageSeverity { Warning, Error }

    public delegate void MessageEventHandler(object sender, MessageEventArguments messageEventArguments);

    public class MessageEventArguments : EventArgs
    {
        public EMessageSeverity MessageSeverity { get; set; }
        public int MainModuleNumber { get; set; }
        public int SubModuleNumber { get; set; }
        public int MessageId { get; set; }
        public string[] MessageParameters { get; set; }
    }

    public interface ITextResourceContainer
    {
        void AddResource(FileInfo resourceFile);

        string GetMessageText(int mainModuleNumber, int subModuleNumber, int messageId, CultureInfo culture);
    }

    public static class TextResourceContainerFactory
    {
        public static ITextResourceContainer Create() => new TextResourceContainer();
    }

    /// <summary>
    /// Reads lines "main,sub,id,text" of a *.msgres file; lines starting with # are comments. The texts have
    /// one language, so the culture is not used.
    /// </summary>
    internal class TextResourceContainer : ITextResourceContainer
    {
        private readonly Dictionary<(int, int, int), string> texts = new();

        public void AddResource(FileInfo resourceFile)
        {
            foreach (string line in File.ReadAllLines(resourceFile.FullName))
            {
                string[] parts = line.Split(',', 4);
                if (parts.Length == 4 && !line.StartsWith("#"))
                {
                    texts[(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]))] = parts[3];
                }
            }
        }

        public string GetMessageText(int mainModuleNumber, int subModuleNumber, int messageId, CultureInfo culture)
        {
            return texts[(mainModuleNumber, subModuleNumber, messageId)];
        }
    }
}
