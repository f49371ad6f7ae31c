/*
 * The five admonition categories; the default document uses the NOTE and WARNING forms.
 */
namespace FenbeTra.App.Markdown.Admonition;

public enum AdmonitionCategory { Note, Tip, Important, Warning, Caution }
