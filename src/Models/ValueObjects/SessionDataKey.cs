/*
 * Identifies a cached session either by a token's Jti or by a user's UserId plus TenantId, so one
 * collection can be cleared by either kind of reference. Each instance carries exactly one of the
 * two references, set by its constructor. Equality, hash code and text form all use the token Jti
 * when a token is present and otherwise use the user pair.
 */
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using System;

namespace Melnotro.Sdk.Ids.Models.ValueObjects
{
    public readonly struct SessionDataKey : IEquatable<SessionDataKey>
    {
        public UserReference UserReference { get; }
        public TokenReference TokenSession { get; }

        public SessionDataKey(UserReference userReference)
        {
            UserReference = userReference;
            TokenSession = null;
        }

        public SessionDataKey(TokenReference reference)
        {
            UserReference = null;
            TokenSession = reference;
        }

        public override bool Equals(object obj)
        {
            if (obj is SessionDataKey key) return Equals(key);
            return false;
        }

        /// <summary>
        /// A token key matches only another token key with the same Jti, and a user key matches
        /// only a user key with equal UserId and TenantId, so a token key never equals a user key.
        /// </summary>
        public bool Equals(SessionDataKey other)
        {
            if (TokenSession is not null)
            {
                return other.TokenSession is not null && TokenSession.Jti == other.TokenSession.Jti;
            }

            return other.UserReference is not null && UserReference.UserId == other.UserReference.UserId && UserReference.TenantId == other.UserReference.TenantId;
        }

        public override int GetHashCode() =>
            TokenSession?.Jti?.GetHashCode() ?? (UserReference.UserId, UserReference.TenantId).GetHashCode();

        public override string ToString() =>
            TokenSession?.Jti ?? (UserReference.TenantId, UserReference.UserId).ToString();

        public static bool operator ==(SessionDataKey obj1, SessionDataKey obj2)
        {
            return obj1.Equals(obj2);
        }

        public static bool operator !=(SessionDataKey obj1, SessionDataKey obj2)
        {
            return !obj1.Equals(obj2);
        }
    }
}
