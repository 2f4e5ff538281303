/*
 * Declares an internal A3DbConnect class whose constructor does nothing.
 */
namespace DBCommon
{
    class A3DbConnect
    {
        public A3DbConnect()
	{
            
	}
    }
}
