/*
 * Lazily creates one shared ITypeLoader through GenericFactory on the first call and returns that
 * same instance afterward. If creation yields null, the next call tries again.
 */
namespace Talrelor.Lib
{
	public static class TypeLoaderFactory
	{
        public static ITypeLoader CreateTypeLoaderProvider()
        {
            if (udfTypeLoader == null)
            {
                udfTypeLoader = GenericFactory.CreateInstance<ITypeLoader>("Talrelor.Deployment.TypeLoader.TypeLoader", "Talrelor.Deployment.TypeLoader", null);
            }
            return udfTypeLoader;
        }

        private static ITypeLoader udfTypeLoader = null;
    }
}
