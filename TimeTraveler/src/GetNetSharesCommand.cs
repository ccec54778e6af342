/*
 * Lists the shares on the local machine as a name-to-path map ordered case-insensitively by name.
 */
namespace TimeTraveler
{
    using System;
    using System.Collections.Generic;
    using System.Collections;

    public class GetNetSharesCommand : Command
    {
        SortedList m_shares;
        public SortedList Shares
        {
            get { return m_shares; }
        }

        public GetNetSharesCommand(MessagePublisher publisher) :
            base(TimeSpan.MinValue, publisher, "LogGetNetSharesFail")
        {
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            ArrayList shares = null;
            // The client's result goes to Status, not the return value, so Execute always returns
            // true; on failure m_shares is not rebuilt and Shares stays null if never filled.
            Status = client.GetNetShares("127.0.0.1", ref shares, ref errorMessage);
            if (Status)
            {
                // arraylist size is 2 times the size of the sorted list (parity is share name, odd is the path)
                m_shares = new SortedList(StringComparer.InvariantCultureIgnoreCase, shares.Count / 2);
                string key = null;
                uint currentIndex = 0;
                // Even positions hold names and odd positions paths, so C$, C:\, Data, D:\data
                // gives C$ -> C:\ and Data -> D:\data; an unpaired trailing name is dropped, and a
                // repeated name in any case makes Add throw.
                foreach (string share in shares)
                {
                    if (currentIndex % 2 == 0)
                    {
                        key = share;
                    }
                    else
                    {
                        m_shares.Add(key, share);
                    }
                    currentIndex++;
                }
            }
            return true;
        }

        public override bool IsError()
        {
            return (null != ErrorMessage);
        }
    }
}
