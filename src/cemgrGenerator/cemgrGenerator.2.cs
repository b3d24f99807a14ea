namespace cemgrGenerator
{
   internal partial class cemgrGenerator
   {
   }
}
