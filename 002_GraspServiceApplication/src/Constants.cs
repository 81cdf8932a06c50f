/*
 * Holds the string keys for term node values. Each key joins the prefix "TermNode" to one of four
 * suffixes, so TERM_NODE_URI is "TermNode.URI" and TERM_NODE_GUID is "TermNode.GUID".
 */
using System;
namespace GraspServiceApplication{
    internal class Constants {
        public const String URI_SUFFIX = ".URI";
        public const String LABEL_SUFFIX = ".Label";
        public const String GUID_SUFFIX = ".GUID";
        public const String TERMSTORE_SUFFIX = ".Termstore";
        public const String TERM_NODE_URI = "TermNode" + URI_SUFFIX;
        public const String TERM_NODE_LABEL = "TermNode" + LABEL_SUFFIX;
        public const String TERM_NODE_GUID = "TermNode" + GUID_SUFFIX;
        public const String TERM_NODE_TERMSTORE = "TermNode" + TERMSTORE_SUFFIX;

    }
}
