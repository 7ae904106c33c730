/*
 * Chooses the provider for an expression from its options and its format specifiers.
 */
namespace Veldevik.Scripter.Debugger.ExpressionEvaluation
{
	class EvaluationProviderFactory
	{
		private readonly IEvaluationProviderSite site;

		public EvaluationProviderFactory(IEvaluationProviderSite site)
		{
			this.site = site;
		}

		/// <summary>
		/// The first match wins, so the order matters: "x, static, hidden" must reach
		/// NonPublicStaticMembersProvider before the lone hidden or static checks would claim it.
		/// The legacy flag overrides every specifier, and with no specifier SmartEvaluationProvider
		/// is used.
		/// </summary>
		public EvaluationProvider CreateProvider(string expression, EvaluationOptions options = EvaluationOptions.None)
		{
			if ((options & EvaluationOptions.LegacyAllMembersMode) != 0)
			{
				return new AllMembersProvider(site);
			}
			if (RawListViewProvider.IsFormatSupported(expression))
			{
				return new RawListViewProvider(site);
			}
			if (EnumerableProvider.IsFormatSupported(expression))
			{
				return new EnumerableProvider(site);
			}
			if (NonPublicStaticMembersProvider.IsFormatSupported(expression))
			{
				return new NonPublicStaticMembersProvider(site);
			}
			if (NonPublicInstanceMembersProvider.IsFormatSupported(expression))
			{
				return new NonPublicInstanceMembersProvider(site);
			}
			if (StaticMembersProvider.IsFormatSupported(expression))
			{
				return new StaticMembersProvider(site);
			}
			return new SmartEvaluationProvider(site);
		}
	}
}
