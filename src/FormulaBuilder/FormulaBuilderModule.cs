/*
 * A Prism module whose Initialize registers the formula builder's service and view-model
 * interfaces with the Unity container. Interfaces registered with RegisterType use Unity's default
 * transient lifetime, so each resolve builds a new object. The metric search service and models
 * service are instead created once, during Initialize, and that same object is returned to every
 * resolve. Anything that resolves these interfaces needs Initialize to have run first.
 */
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace LanbeLio.OfficeFormulas.FormulaBuilder
{
    using LanbeLio.Client;
    using LanbeLio.OfficeFormula.UI.Windows.Behaviors;
    using LanbeLio.OfficeFormulas.Builder.Services;
    using LanbeLio.OfficeFormulas.Builder.ViewModels;
    using LanbeLio.OfficeFormulas.Builder.ViewModels.ParametersViewModels;
    using LanbeLio.OfficeFormulas.FormulaBuilder.Services;
    using LanbeLio.OfficeFormulas.FormulaBuilder.ViewModels;
    using LanbeLio.OfficeFormulas.MetricLookup;

    public class FormulaBuilderModule : ModuleBase
    {
        /// <summary>
        /// The container and region manager are handed to ModuleBase, which exposes the container
        /// used in Initialize.
        /// </summary>
        public FormulaBuilderModule(IUnityContainer container, IRegionManager regionManager)
            :
            base(container, regionManager)
        {
        }

        public override void Initialize()
        {
            // Maps each interface to its concrete class. Unity injects constructor dependencies,
            // so these view models can take one another and the services as parameters.
            Container.RegisterType<ICellReferenceProvider, CellReferenceProvider>();
            Container.RegisterType<IRangeReferenceProvider, RangeReferenceProvider>();
            Container.RegisterType<IIdentifierLookupService, IdentifierLookupService>();
            Container.RegisterType<IAddFormulasToClientService, AddFormulasToClientService>();
            Container.RegisterType<IFormulaBuilderViewModel, FormulaBuilderViewModel>();
            Container.RegisterType<IFormulaListViewModel, FormulaListViewModel>();
            Container.RegisterType<IIdentifierViewModel, IdentifierViewModel>();
            Container.RegisterType<IOutputOptionsViewModel, OutputOptionsViewModel>();
            Container.RegisterType<IMetricSearchViewModel, MetricSearchViewModel>();
            Container.RegisterType<IMetricTreeViewModel, MetricTreeViewModel>();
            Container.RegisterType<ITabPageViewModel, TabPageViewModel>();
            Container.RegisterType<IContributorViewModel, ContributorViewModel>();
            Container.RegisterType<IDateRangeViewModel, DateRangeViewModel>();
            Container.RegisterType<IDateViewModel, DateViewModel>();
            Container.RegisterType<IListViewModel, ListViewModel>();
            Container.RegisterType<IListOrCellViewModel, ListOrCellViewModel>();
            Container.RegisterType<IAbsoluteOrRelativePeriodTypeViewModel, AbsoluteOrRelativePeriodTypeViewModel>();
            Container.RegisterType<IRelativePeriodTypeViewModel, RelativePeriodTypeViewModel>();
            Container.RegisterType<IRankViewModel, RankViewModel>();
            Container.RegisterType<ITextViewModel, TextViewModel>();
            Container.RegisterType<IRangeReferenceViewModel, RangeReferenceViewModel>();
            Container.RegisterType<IAbsolutePeriodTypeViewModel, AbsolutePeriodTypeViewModel>();
            Container.RegisterType<IAbsoluteDateRangeViewModel, AbsoluteDateRangeViewModel>();
            Container.RegisterType<IAbsolutePeriodTypeRangeViewModel, AbsolutePeriodTypeRangeViewModel>();
            // The view-model factory and the parameter view-model cache are both transient, so
            // each resolve gets its own cache instance.
            Container.RegisterType<IViewModelFactory, ViewModelFactory>();
            Container.RegisterType<IParametersViewModelCache, ParametersViewModelCache>();

            // RegisterInstance returns this one object for every resolve; it is built here,
            // eagerly, even if nothing ever asks for it.
            Container.RegisterInstance<IMetricSearchService>(new MetricSearchService());
            Container.RegisterInstance<IModelsService>(new ModelsService());
        }
    }
}
