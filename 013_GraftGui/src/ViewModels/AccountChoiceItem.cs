using Graft.Hosting.Accounts;

namespace Graft.Gui.ViewModels;

// An account as offered in a choice box, with the text it is shown by.
public sealed record AccountChoiceItem(HostingAccount Account, string Text);
