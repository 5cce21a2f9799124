/*
 * Registers the settings loader and the grace-period catalog as single shared instances for every
 * LicenseCatalog consumer.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;

internal class NumericHelper : Module
{
	protected override void Load(ContainerBuilder a)
	{
		a.RegisterType<SettingsLoader>().SingleInstance(); a.RegisterType<GracefulPeriodLicenseCatalog>().As<LicenseCatalog>()
			.SingleInstance();
	}
}
