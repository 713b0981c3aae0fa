namespace ClipboardItda.Core.Bridge;

// Why a text could not be put on the clipboard.
public enum ClipboardTextProblem { None, Empty, TooLarge, ContainsNul }
