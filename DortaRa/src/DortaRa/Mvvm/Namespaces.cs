namespace DortaRa.Mvvm.Reaction
{
}

namespace DortaRa.Mvvm.Reaction.TargetConverters
{
}

namespace DortaRa.Mvvm.Reaction.Reactions
{
}

namespace DortaRa.Mvvm.Reaction.Sources
{
}

namespace DortaRa.Mvvm.WPF.Reaction.DependencyProperties
{
}

namespace DortaRa.Mvvm.WPF.Reaction.ReactionAction.Builders
{
}

namespace DortaRa.Mvvm.WPF.Reaction.Reactive
{
}
