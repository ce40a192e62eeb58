using SideLoader;
using System.Xml.Serialization;
using UnityEngine;
using NodeCanvas.DialogueTrees;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// A settlement character that SELLS things. Given a MerchantStock config it sets up
    /// a merchant dialogue (chatter, an optional greeting, then the shop) and attaches a
    /// Merchant whose inventory is rolled from the config by MerchantStock.
    /// Without a config it falls back to a plain dialogue NPC.
    /// </summary>
    public class SL_MerchantCharacter : SL_NpcCharacter
    {
        [XmlIgnore]
        public MerchantStockConfig Stock;

        protected override void BuildInteraction(Character character)
        {
            if (Stock == null)
            {
                base.BuildInteraction(character);
                return;
            }

            GameObject merchantGo = NpcDialogue.AssignMerchantTemplate(character.transform);
            NodeCanvas.Framework.Graph graph = NpcDialogue.GetDialogueGraph(merchantGo);
            NpcDialogue.SetupActor(merchantGo, graph, Name);

            Merchant merchant = merchantGo.GetComponentInChildren<Merchant>();
            if (merchant == null)
            {
                SL.LogWarning("[Merchant] MerchantTemplate had no Merchant component for '" + Name + "'.");
                return;
            }

            // "_merchant" suffix keeps the holder distinct from the character itself.
            merchant.SetHolderUID(new UID(UID + "_merchant"));
            // The game does not save this pouch itself; MerchantStock's own save handles it on the
            // host.
            merchant.NonSavableInventory = true;

            // Only the host rolls and saves the stock.
            if (!PhotonNetwork.isNonMasterClientInRoom)
            {
                MerchantStock stock = character.gameObject.AddComponent<MerchantStock>();
                stock.Merchant = merchant;
                stock.Config = Stock;
                stock.MerchantUID = UID;
            }

            // Chatter first, then the optional greeting, then the shop.
            graph.allNodes.Clear();
            ActionNode shopNode = NpcDialogue.MakeShopNode(graph, merchant);
            ActionNode chatterNode = NpcDialogue.MakeChatterNode(graph, UID);
            graph.primeNode = chatterNode;

            if (!string.IsNullOrEmpty(DialogueGreeting))
            {
                StatementNodeExt greeting = NpcDialogue.MakeStatementNode(graph, Name, DialogueGreeting);
                NpcDialogue.ChainNodes(graph, new NodeCanvas.Framework.Node[] { chatterNode, greeting, shopNode });
            }
            else
            {
                NpcDialogue.ChainNodes(graph, new NodeCanvas.Framework.Node[] { chatterNode, shopNode });
            }

            // Only the merchant path activates the character here; the path without a config
            // leaves that to the base class.
            character.gameObject.SetActive(true);
        }
    }
}
