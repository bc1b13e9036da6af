/*
 * Mutable two- and three-value holders with settable properties. The three-value form extends the
 * two-value one and can also be built from an existing pair plus a third value. Parameterless
 * constructors set every value to its default.
 */
using System;

namespace HarePoint.WorkflowManagement
{
   [Serializable]
   public class MyTuple<TV0, TV1>
   {
      public TV0 V0 { get; set; }
      public TV1 V1 { get; set; }
      public MyTuple()
         : base()
      {
         V0 = default(TV0);
         V1 = default(TV1);
      }
      public MyTuple(TV0 v0, TV1 v1)
      {
         V0 = v0;
         V1 = v1;
      }
   }

   [Serializable]
   public class MyTuple<TV0, TV1, TV2>
      : MyTuple<TV0, TV1>
   {
      public TV2 V2 { get; set; }
      public MyTuple()
         : base()
      {
         V2 = default(TV2);
      }
      public MyTuple(TV0 v0, TV1 v1, TV2 v2)
         : base(v0, v1)
      {
         V2 = v2;
      }
      public MyTuple(MyTuple<TV0, TV1> t, TV2 v2)
         : base(t.V0, t.V1)
      {
         V2 = v2;
      }
   }
}
