namespace Graft.Sdk.Ui;

/// <summary>
/// Contribute the Avalonia UI of a module.
/// </summary>
public interface IGraftUiModule
{
    /// <summary>
    /// Called with a builder through which the module adds its sections.
    /// </summary>
    void ConfigureUi(IUiModuleBuilder builder);
}

public interface IUiModuleBuilder
{
    IGraftApp App { get; }

    void AddSection(SectionContribution section);
}
