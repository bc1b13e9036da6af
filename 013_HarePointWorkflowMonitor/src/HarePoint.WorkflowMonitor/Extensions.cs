/*
 * Finds a method on a type by name, binding flags, exact return type and exact ordered parameter
 * types, returning null when no method matches.
 */
using System;
using System.Linq;
using sl=System.Linq;
using si=System.Reflection;

namespace HarePoint.WorkflowMonitor
{
    public static class Extensions
    {
        public static si.MethodInfo GetMethodBySig(
        this Type type,
        si.BindingFlags modificators,
        string name, Type returnType,
        params Type[] parameterTypes)
        {
            return type.GetMethods(modificators).FirstOrDefault(m =>
            {

                if (m.Name != name) return false;

                if (m.ReturnType != returnType) return false;

                var ps = m.GetParameters();

                // A null or empty parameterTypes array matches only parameterless methods, not
                // overloads with any parameters.
                if (parameterTypes == null || parameterTypes.Length == 0)
                    return ps.Length == 0;

                if (ps.Length != parameterTypes.Length)
                    return false;
                // Each parameter type must be equal, not just assignable, so a method taking
                // object does not match a string argument type.
                for (int i = 0; i < parameterTypes.Length; i++)
                {
                    if (ps[i].ParameterType != parameterTypes[i])
                        return false;
                }

                return true;
            }
            );
        }
    }
}
