/*
 * Holds one row of the server list, whose Address string is split into host and port on demand,
 * plus the address, password and player name chosen for joining.
 */
using System;
using System.Net.Sockets;

namespace SolbeFen
{
    // One row of the server list.
    internal class ServerEntry
    {
        public string Name;
        public string Address;   // host:port
        public bool Listed;      // on the official list
        public bool Up;
        public bool Password;    // has a join password
        public int Players;      // players online
        public int Max;
        public int Ping;
        public int Proto;        // wire protocol version
        public string Release;   // BnB release label, e.g. "0.9"
        public string Error;

        public string Shown { get { return Listed ? "BnB official" : Address; } }  // row label
        public string Host { get { int c = Address.LastIndexOf(':'); return c > 0 ? Address.Substring(0, c) : Address; } }
        /// <summary>
        /// Parses the text after the last colon; with no usable colon or a non-numeric port it
        /// falls back to 27777.
        /// </summary>
        public int Port { get { int c = Address.LastIndexOf(':'); int n; return c > 0 && int.TryParse(Address.Substring(c + 1), out n) ? n : 27777; } }
    }

    // Where Join is headed and the join password to send.
    internal class JoinTarget
    {
        public string Address;       // ip:port the game dials
        public string Password;      // join password, or empty
        public string Name;          // the player's name
    }
}
