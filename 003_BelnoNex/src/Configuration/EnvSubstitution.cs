namespace BelnoNex.Configuration;

// One ${VAR} occurrence handled by EnvPlaceholderSubstitutor. Found is false when the variable
// was unset; such an occurrence is still present as the literal ${VAR} token in the returned JSON.
internal sealed record EnvSubstitution(string Path, string Variable, bool Found);
