/*
 * Runs the repair minigame's save state for four modes (paid, practice and two tutorials), reading
 * the side-quest save through SideQuestStateStore, changing one RepairAttempt and saving again.
 * Callers pass the revision they last saw, and each mutating call checks it against the save's
 * revision and then increments it, so actions made against an older view are refused. Refresh runs
 * before moves and actions so that failed attempts end first. Begin and Deliver move coins through
 * MoneyHandler inside a save batch, check the resulting balance, and reverse any difference if it
 * is wrong.
 */
using System;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public static class RepairWorkshopService
    {
        /// <summary>
        /// While set, MovePart, Begin, Act, Retry and Deliver return false without touching the
        /// save; only Begin and Deliver set it, around their coin transactions.
        /// </summary>
        private static bool _transacting;

        /// <summary>
        /// Unix seconds; deadlines and session times in the save are compared against this value.
        /// </summary>
        public static long UtcNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static RepairWorkshopSave Load()
        {
            return SideQuestStateStore.Load().repairWorkshop;
        }

        /// <summary>
        /// Any mode other than Paid, Practice or TutorialOne resolves to tutorialTwo; the returned
        /// slot may be null.
        /// </summary>
        public static RepairAttempt Attempt(RepairWorkshopSave s, RepairWorkshopMode mode)
        {
            if (mode==RepairWorkshopMode.Paid)return s.paid;
            if (mode==RepairWorkshopMode.Practice)return s.practice;
            return mode==RepairWorkshopMode.TutorialOne?s.tutorialOne:s.tutorialTwo;
        }

        /// <summary>
        /// Write-side twin of Attempt, with the same fallthrough to tutorialTwo.
        /// </summary>
        static void SetAttempt(RepairWorkshopSave s,RepairWorkshopMode mode,RepairAttempt a)
        {
            if(mode==RepairWorkshopMode.Paid)s.paid=a;
            else if(mode==RepairWorkshopMode.Practice)s.practice=a;
            else if(mode==RepairWorkshopMode.TutorialOne)s.tutorialOne=a;
            else s.tutorialTwo=a;
        }

        /// <summary>
        /// Paid and practice need level1 tools completed. A tutorial needs the case sold, tools not
        /// completed, its bit (1 for TutorialOne, 2 for TutorialTwo) clear in sortedScrapMask, and
        /// either an initialized attempt or an open work option; a sortedScrapMask of 1 closes
        /// TutorialOne but leaves TutorialTwo open.
        /// </summary>
        static bool Allowed(SideQuestsSaveData data,RepairWorkshopMode mode)
        {
            if(mode==RepairWorkshopMode.Paid || mode==RepairWorkshopMode.Practice)return data.level1.toolsCompleted;
            int bit=mode==RepairWorkshopMode.TutorialOne?1:2;
            RepairAttempt a=Attempt(data.repairWorkshop,mode);
            return data.level1.caseSold && !data.level1.toolsCompleted && (data.level1.sortedScrapMask&bit)==0 &&
                (a != null && a.initialized || Level1SideQuestService.IsWorkOptionOpen(data.level1));
        }

        /// <summary>
        /// Every save made through here also stamps the current time via ObserveTime and flushes
        /// PlayerPrefs.
        /// </summary>
        static void Persist(SideQuestsSaveData data)
        {
            RepairWorkshopRules.ObserveTime(data.repairWorkshop,UtcNow);
            SideQuestStateStore.Save(data);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns 0 when no session has started, or when the run ended or paidRound reached 5 and
        /// no time remains. It also returns 0 while a paid attempt is initialized and undelivered,
        /// so resuming it costs nothing.
        /// </summary>
        public static int Quote(RepairWorkshopSave s)
        {
            if(s.sessionStartedUtc==0 || ((s.runEnded || s.paidRound>=5) && RepairWorkshopRules.Remaining(s,UtcNow)==0))return 0;
            return s.paid!=null && s.paid.initialized && !s.paid.delivered?0:RepairWorkshopRules.EntryFee(s.paidRound);
        }

        /// <summary>
        /// True means EndIfFailed ended the attempt and the save was written; callers treat that as
        /// "round over" and abort. False saves nothing.
        /// </summary>
        public static bool Refresh(RepairWorkshopMode mode)
        {
            SideQuestsSaveData data=SideQuestStateStore.Load();
            if(!RepairWorkshopRules.EndIfFailed(data.repairWorkshop,Attempt(data.repairWorkshop,mode),mode,UtcNow))return false;
            Persist(data); return true;
        }

        public static bool MovePart(RepairWorkshopMode mode,int revision,int part,float x,float y)
        {
            // A Refresh that ends the round also cancels the move.
            if(_transacting || Refresh(mode))return false;
            SideQuestsSaveData data=SideQuestStateStore.Load();
            RepairWorkshopSave s=data.repairWorkshop; RepairAttempt a=Attempt(s,mode);
            // The move saves positions without incrementing revision, so dragging parts does not
            // invalidate the caller's revision for later actions.
            if(!Allowed(data,mode)||revision!=s.revision||a==null||!a.initialized||a.failed||a.delivered||part<0||
                part>=RepairWorkshopRules.Orders[a.round].Parts.Length||(a.usedMask&(1<<part))!=0)return false;
            int count=RepairWorkshopRules.Orders[a.round].Parts.Length;
            // The arrays are reallocated when missing or sized for a different order, which
            // discards earlier positions.
            if(a.partX==null||a.partX.Length!=count){a.partX=new float[count];a.partY=new float[count];}
            // Keeps parts on the board: x=400 becomes 320, y=-120 becomes -95.
            a.partX[part]=Mathf.Clamp(x,-320,320);a.partY[part]=Mathf.Clamp(y,-95,95);
            Persist(data);return true;
        }

        /// <summary>
        /// quotedFee and quotedRevision are the price and revision the caller showed the player.
        /// Because quotedFee defaults to -1, a paid start with a positive fee fails unless a
        /// matching fee is passed.
        /// </summary>
        public static bool Begin(RepairWorkshopMode mode,int practiceRound,out string message,int quotedFee=-1,int quotedRevision=-1)
        {
            message="Este encargo todavía no está disponible.";
            if(_transacting)return false;
            SideQuestsSaveData data=SideQuestStateStore.Load();
            if(!Allowed(data,mode))return false;
            RepairWorkshopSave s=data.repairWorkshop;
            int fee=mode==RepairWorkshopMode.Paid?Quote(s):0;
            MoneyHandler money=MoneyHandler.instance;int original=0;
            // If Quote now gives 30 but the caller quoted 20, the start stops so the player
            // confirms the new price; a negative quotedRevision skips the revision comparison.
            if(mode==RepairWorkshopMode.Paid&&(quotedRevision>=0&&quotedRevision!=s.revision||fee>0&&quotedFee!=fee)){message="Confirma el precio actualizado antes de jugar.";return false;}
            if(fee>0&&(money==null||!money.TryGetCoinsQuantity(out original)||original<fee)){message=$"Necesitas ${fee} para el siguiente pedido.";return false;}
            RepairAttempt a;
            if(mode==RepairWorkshopMode.Paid)
            {
                // A failed previous paid attempt is ended and saved even if BeginPaid then
                // refuses.
                if(RepairWorkshopRules.EndIfFailed(s,s.paid,mode,UtcNow))Persist(data);
                if(!RepairWorkshopRules.BeginPaid(s,UtcNow)){Persist(data);message="La sesión terminó. Puedes practicar mientras llega la próxima.";return false;}
            }
            else
            {
                // Tutorials use fixed rounds 0 and 1; practice clamps the requested round, so 7
                // becomes 4.
                int round=mode==RepairWorkshopMode.TutorialTwo?1:mode==RepairWorkshopMode.TutorialOne?0:Mathf.Clamp(practiceRound,0,4);
                RepairAttempt existing=Attempt(s,mode);
                // An unfinished attempt is resumed; a fresh one is created when none exists, it is
                // uninitialized or delivered, or practice asks for a different round.
                if(existing==null||!existing.initialized||existing.delivered||(mode==RepairWorkshopMode.Practice&&existing.round!=round))SetAttempt(s,mode,RepairWorkshopRules.Start(round));
            }
            a=Attempt(s,mode);
            // The deadline is set only once, measured from the later of now and lastSeenUtc, so a
            // clock set earlier than the last recorded time does not move the start back.
            if(a.deadlineUtc==0)a.deadlineUtc=Math.Max(UtcNow,s.lastSeenUtc)+RepairWorkshopRules.Duration(a.round);
            _transacting=true;MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                if(fee>0)
                {
                    money.LessMoney(fee,ItemSourceType.Repair);
                    // If the balance is not exactly original minus fee, whatever was taken is
                    // added back: original 50, fee 20, balance 40 means 10 is restored before
                    // failing.
                    if(money.CoinsQuantity!=original-fee)
                    {
                        int amount=original-money.CoinsQuantity;if(amount>0)money.AddCommonMoney(amount,ItemSourceType.Repair);
                        LevelTransitionPersistenceRoutine.CommitGameplayInventories();message="No se pudo cobrar la entrada.";return false;
                    }
                    s.feesPaid+=fee;LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                }
                // Incrementing the revision invalidates any revision callers held from before this
                // start.
                s.revision++;Persist(data);
            }
            finally{MMSaveLoadManagerMethodJson.EndBatch();_transacting=false;}
            PlayerPrefs.Save();message="Pedido preparado.";return true;
        }

        /// <summary>
        /// Apply replaces the default message with its own result text.
        /// </summary>
        public static bool Act(RepairWorkshopMode mode,int revision,int part,RepairOperation operation,out string message)
        {
            message="El pedido cambió. Revisa el estado actual.";if(_transacting)return false;
            if(Refresh(mode)){message="La ronda terminó.";return false;}
            SideQuestsSaveData data=SideQuestStateStore.Load();RepairWorkshopSave s=data.repairWorkshop;
            if(!Allowed(data,mode)||revision!=s.revision)return false;
            if(!RepairWorkshopRules.Apply(Attempt(s,mode),part,operation,out message))return false;
            // The operation may have caused failure, so EndIfFailed runs before the revision
            // increment and save.
            RepairWorkshopRules.EndIfFailed(s,Attempt(s,mode),mode,UtcNow);s.revision++;Persist(data);return true;
        }

        public static bool Retry(RepairWorkshopMode mode,int revision,out string message)
        {
            message="Este pedido ya no se puede reiniciar.";if(_transacting)return false;
            if(mode==RepairWorkshopMode.Paid){message="Una derrota termina la sesión. La práctica sigue disponible.";return false;}
            SideQuestsSaveData data=SideQuestStateStore.Load();RepairWorkshopSave s=data.repairWorkshop;RepairAttempt a=Attempt(s,mode);
            if(!Allowed(data,mode)||revision!=s.revision||a==null||a.delivered)return false;
            // Start uses the round read from the old attempt captured before it is replaced, and
            // the new attempt gets a fresh deadline.
            SetAttempt(s,mode,RepairWorkshopRules.Start(a.round));Attempt(s,mode).deadlineUtc=Math.Max(UtcNow,s.lastSeenUtc)+RepairWorkshopRules.Duration(a.round);
            s.revision++;Persist(data);message="Mismo pedido, fichas restauradas. No has gastado dinero personal.";return true;
        }

        public static bool Deliver(RepairWorkshopMode mode,int revision,out string message)
        {
            message="El pedido todavía no está completo.";if(_transacting)return false;
            _transacting=true;
            try{
            SideQuestsSaveData data=SideQuestStateStore.Load();RepairWorkshopSave s=data.repairWorkshop;RepairAttempt a=Attempt(s,mode);
            if(!Allowed(data,mode)||revision!=s.revision||a==null||a.delivered||!RepairWorkshopRules.Complete(a))return false;
            int payout=0;MoneyHandler money=MoneyHandler.instance;int original=0;
            if(mode==RepairWorkshopMode.Paid)
            {
                payout=RepairWorkshopRules.Payout(s.paidRound);
                if(money==null||!money.TryGetCoinsQuantity(out original)||money.CoinReference==null){message="El monedero todavía no está disponible. El pago queda pendiente.";return false;}
                // The long cast keeps the sum from overflowing; with 990 coins, payout 20 and a
                // stack limit of 999, delivery is refused before the save changes.
                if((long)original+payout>money.CoinReference.MaximumStack){message="El monedero está lleno. Haz espacio y vuelve a entregar el pedido.";return false;}
                // DeliverPaid rechecks the revision and supplies the actual payout, overwriting
                // the estimate used for the wallet check.
                if(!RepairWorkshopRules.DeliverPaid(s,revision,out payout))return false;
            }
            else
            {
                a.delivered=true;s.revision++;
                if(mode!=RepairWorkshopMode.Practice)data.level1.sortedScrapMask|=mode==RepairWorkshopMode.TutorialOne?1:2;
            }
            MMSaveLoadManagerMethodJson.BeginBatch();
            try{
                if(payout>0)
                {
                    money.AddCommonMoney(payout,ItemSourceType.Repair);
                    // Mirrors Begin's check: original 100 and payout 25 but a balance of 110 means
                    // the extra 10 is removed and delivery fails.
                    if(money.CoinsQuantity!=original+payout)
                    {
                        int amount=money.CoinsQuantity-original;if(amount>0)money.LessMoney(amount,ItemSourceType.Repair);
                        LevelTransitionPersistenceRoutine.CommitGameplayInventories();message="No se pudo completar el pago. El pedido sigue pendiente.";return false;
                    }
                    LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                }
                // The PlayerPrefs flush waits until after the batch closes.
                RepairWorkshopRules.ObserveTime(s,UtcNow);
                SideQuestStateStore.Save(data);
            }finally{MMSaveLoadManagerMethodJson.EndBatch();}
            PlayerPrefs.Save();
            message=mode==RepairWorkshopMode.Practice?"Práctica completada. No entrega dinero ni objetos.":mode==RepairWorkshopMode.Paid?$"Pedido entregado: +${payout}. Ganancias de la sesión: ${s.earned}/$200.":"Pedido completado. Cuando termines ambos, Roque devolverá la caja sin cobrar.";
            // The outer finally clears _transacting on every return path, including the early
            // failures above.
            Level1SideQuestService.NotifyReloaded();return true;
            }
            finally{_transacting=false;}
        }
    }
}
